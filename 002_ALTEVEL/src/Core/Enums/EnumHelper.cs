using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace ALTEVEL.Core.Enums
{
    public static class EnumHelper
    {
        /// <summary>
        /// The display text of a value: the resource its [Display] attribute names, or the value's
        /// name when it has none. A combination of flags is shown by its names.
        /// </summary>
        public static string GetDisplayValue(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var display = field?.GetCustomAttribute<DisplayAttribute>();
            return display?.GetName() ?? value.ToString();
        }
    }
}
