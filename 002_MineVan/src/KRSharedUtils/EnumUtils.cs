using System.ComponentModel;

namespace KRSharedUtils;

public static class EnumUtils
{
    /// <summary>
    /// The member's [Description] text, or its name when it has none.
    /// </summary>
    public static string ToDescription(this Enum value)
    {
        var name = value.ToString();
        var field = value.GetType().GetField(name);
        var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
        return attribute?.Description ?? name;
    }
}
