/*
 * Plain data holders for a custom report and the parameters it takes; strings default to empty and
 * Params to an empty list.
 */
using System.Collections.Generic;

namespace MobileDeviceManager.Services;

public sealed class CustomReportInfo
{
    public string Id { get; set; } = "";
    public string Caption { get; set; } = "";
    public string Description { get; set; } = "";
    public string FileName { get; set; } = "";
    public List<CustomReportParamInfo> Params { get; set; } = new();
}

public sealed class CustomReportParamInfo
{
    public string Name { get; set; } = "";
    public string Caption { get; set; } = "";
    public int Type { get; set; }
    /// <summary>
    /// True only for Type values 4, 5 and 21.
    /// </summary>
    public bool IsRange => Type is 4 or 5 or 21;
    public List<string>? Choices { get; set; }
}
