/*
 * Exposes user settings as strings, the preset configuration URLs with their title, and setters
 * overloaded for bool, int and float values keyed by a preference name;
 * ConvertPointerSmoothingEnumToInt turns the pointer smoothing enum into an int.
 */
using Solrelia.BootFiles;

public interface IUserConfiguration
{
    string PointerSmoothing { get; }
    string EnableControllerTooltips { get; }
    int ConvertPointerSmoothingEnumToInt(ApplicationManager.PointerSmoothingValue pointerSmoothingValue);
    string PlayerHeightString { get; }
    string TransitionClip { get; }
    string UsingMetricString { get; }
    string ConfigFileOverride { get; }
    string DoubleSided { get; }
    ConfigurationFileURL[] PreDefinedURLs { get; set; }
    string PreDefinedURLsTitle { get; set; }
    void UpdateSettingsProperty(string pref, bool value);
    void UpdateSettingsProperty(string pref, int value);
    void UpdateSettingsProperty(string pref, float value);
}
