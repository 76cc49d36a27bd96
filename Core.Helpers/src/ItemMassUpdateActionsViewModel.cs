namespace Core.Helpers
{
    public class ItemMassUpdateActionsViewModel
    {
        /// <summary>
        /// Item field name → the value it is set to.
        /// </summary>
        public Dictionary<string, object> Fields { get; set; }
    }
}
