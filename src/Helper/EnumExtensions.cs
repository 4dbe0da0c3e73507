using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	/// <summary>
	/// Extensions to handle enums.
	/// </summary>
	public static class EnumExtensions
	{
		/// <summary>
		/// Gets the description of an enum value.
		/// </summary>
		/// <param name="value">The enum value.</param>
		/// <returns>The description of an enum value.</returns>
		public static string GetEnumDescription(this Enum value)
		{
			// Combined flag values have no single member, so they fall back to ToString.
			MemberInfo fi = value.GetType().GetMember(value.ToString()).FirstOrDefault();

			return fi?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
		}
	}
}
