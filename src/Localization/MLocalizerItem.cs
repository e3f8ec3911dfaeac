namespace Framework.Core.Localization;

/// <summary>
/// One .lng file: its culture and its English-to-translation map.
/// </summary>
public class MLocalizerItem {
    /// <summary>
    /// Never set by the loader, so it stays null and only matches a null module filter.
    /// </summary>
    public string                       Module { get; set; }
    public string                       File    { get; set; } = null!;
    public string                       Culture { get; set; } = null!;          // Culture definied by filename e.g. Module_de.lng -> de
    public Dictionary<string, string>   Items   { get; set; } = null!;          // Dictionary of e.g. translated en -> de Strings NOT Culture Strings
}
