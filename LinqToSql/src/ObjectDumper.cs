using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace LinqToSql
{
	/// <summary>
	/// Writes objects to the console: a value as it is, a sequence element by element, and any
	/// other object as one line of its public fields and properties. Nested objects and sequences
	/// are written below that line, one level deeper, while the level is under the depth.
	/// </summary>
	public static class ObjectDumper
	{
		public static void Write(object element)
		{
			Write(element, 0);
		}

		public static void Write(object element, int depth)
		{
			Write(element, depth, 0);
		}

		private static void Write(object element, int depth, int level)
		{
			string indentation = new string(' ', level * 4);

			if (IsValue(element))
			{
				Console.WriteLine(indentation + FormatValue(element));
				return;
			}

			IEnumerable sequence = element as IEnumerable;
			if (sequence != null)
			{
				foreach (object item in sequence)
				{
					Write(item, depth, level);
				}
				return;
			}

			MemberInfo[] members = element.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
				.Where(member => member is FieldInfo || (member is PropertyInfo && ((PropertyInfo)member).GetIndexParameters().Length == 0))
				.ToArray();
			object[] values = members.Select(member => member is FieldInfo
				? ((FieldInfo)member).GetValue(element)
				: ((PropertyInfo)member).GetValue(element, null)).ToArray();

			Console.WriteLine(indentation + string.Join("    ", members.Select((member, i) =>
				member.Name + "=" + (IsValue(values[i]) ? FormatValue(values[i]) : values[i] is IEnumerable ? "..." : "{ }")).ToArray()));

			if (level >= depth)
			{
				return;
			}

			for (int i = 0; i < values.Length; i++)
			{
				if (!IsValue(values[i]))
				{
					Console.WriteLine(indentation + members[i].Name + ":");
					Write(values[i], depth, level + 1);
				}
			}
		}

		private static bool IsValue(object element)
		{
			return element == null || element is ValueType || element is string;
		}

		private static string FormatValue(object element)
		{
			return element == null ? "null" : element.ToString();
		}
	}
}
