using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace ALTEVEL.Core.Enums
{
    public static class EnumHelper
    {
        /// <summary>
        /// The display text of a value: the resource its [Display] attribute names, or the value's
        /// name when it has none. A combination of [Flags] values gives the texts of its flags.
        /// </summary>
        public static string GetDisplayValue(Enum value)
        {
            var type = value.GetType();
            var field = type.GetField(value.ToString());
            if (field is null && type.IsDefined(typeof(FlagsAttribute)))
            {
                var flags = Enum.GetValues(type).Cast<Enum>()
                    .Where(x => Convert.ToInt64(x) != 0 && value.HasFlag(x))
                    .Select(GetDisplayValue);
                return string.Join(" ", flags);
            }
            return field?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? value.ToString();
        }
    }
}
