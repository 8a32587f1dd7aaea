using System;
using System.Linq;
using System.Reflection;

namespace WinUtils
{
	public static class ConsoleExtensions
	{
		const int NameWidth = 21;

		/// <summary>
		/// Writes one "Name   value" line; a structure with fields gets one aligned line per field.
		/// A getter that throws writes its error on that line, so a listing goes on.
		/// </summary>
		public static void TryWriteProperty(string name, Func<object> getValue)
		{
			string label = name.PadRight(NameWidth - 1) + " ";
			try
			{
				object value = getValue();
				FieldInfo[] fields = value?.GetType().IsValueType == true && !value.GetType().IsPrimitive
					? value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
					: new FieldInfo[0];
				if (fields.Length == 0)
				{
					Console.WriteLine(label + value);
					return;
				}

				int width = fields.Max(f => f.Name.Length);
				for (int i = 0; i < fields.Length; i++)
				{
					Console.WriteLine((i == 0 ? label : new string(' ', NameWidth)) + fields[i].Name.PadRight(width) + " : " + fields[i].GetValue(value));
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(label + "<error: " + (ex.InnerException ?? ex).Message + ">");
			}
		}
	}
}
