namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// One setting that differs between the graphics settings in use and the ones selected: its
    /// display name and its value text before and after.
    /// </summary>
    public class PendingChangeEntry
    {
        public string OptionName { get; }
        public string CurrentValue { get; }
        public string NewValue { get; }

        public PendingChangeEntry(string optionName, string currentValue, string newValue)
        {
            OptionName = optionName;
            CurrentValue = currentValue;
            NewValue = newValue;
        }

        public override string ToString()
        {
            return OptionName + ": " + CurrentValue + " -> " + NewValue;
        }
    }
}
