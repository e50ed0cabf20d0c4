/*
 * Gives SQLite's forms of the abstract fragments and adds EXCEPT and INTERSECT on top of the base
 * Union and Concat, while First contributes nothing after SELECT. String methods map to INSTR,
 * SUBSTR, UPPER and LOWER, and date parts are read from text dates with strftime and cast to
 * integers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LinqToSql
{
	/// <summary>
	/// SQLite's dialect. Dates are stored as ISO 8601 text, which strftime reads.
	/// </summary>
	public class SQLiteSyntaxHelper : SqlSyntaxHelper
	{
		/// <summary>
		/// SQLite limits rows only after the statement, so nothing goes after SELECT; First is
		/// still applied to the rows in memory.
		/// </summary>
		public override string GetFirstKeyword()
		{
			return string.Empty;
		}

		public override string GetCrossJoinKeyword()
		{
			return "CROSS JOIN";
		}

		public override string GetSetOperationKeyword(string operation)
		{
			switch (operation)
			{
				case "Except":
					return "EXCEPT";
				case "Intersect":
					return "INTERSECT";
				default:
					return base.GetSetOperationKeyword(operation);
			}
		}

		public override string GetIsNullKeyword()
		{
			return "IFNULL";
		}

		public override string GetStringMethod(MethodInfo method, List<string> operands)
		{
			switch (method.Name)
			{
				case "StartsWith":
					return "(INSTR(" + operands[0] + ", " + operands[1] + ") = 1)";
				case "EndsWith":
					// A negative start makes SUBSTR count from the end, so for 'Northwind' and
					// 'wind' it takes the last LENGTH('wind') = 4 characters and compares them.
					return "(SUBSTR(" + operands[0] + ", -LENGTH(" + operands[1] + ")) = " + operands[1] + ")";
				case "Contains":
					return "(INSTR(" + operands[0] + ", " + operands[1] + ") > 0)";
				case "Substring":
					// Adds 1 because SUBSTR positions start at 1 while Substring's start is
					// zero-based.
					return "SUBSTR(" + operands[0] + ", " + operands[1] + " + 1" + (operands.Count > 2 ? ", " + operands[2] : string.Empty) + ")";
				case "ToUpper":
					return "UPPER(" + operands[0] + ")";
				case "ToLower":
					return "LOWER(" + operands[0] + ")";
				case "IndexOf":
					return "(INSTR(" + operands[0] + ", " + operands[1] + ") - 1)";
				default:
					throw new NotSupportedException(string.Format("The method '{0}' is not supported", method.Name));
			}
		}

		public override string GetDateTimeProperty(string column, string datePart)
		{
			switch (datePart)
			{
				case "Year":
					// strftime returns text such as '07' for a month; the CAST turns it into a
					// number so it compares with a C# int.
					return "CAST(strftime('%Y', " + column + ") AS INTEGER)";
				case "Month":
					return "CAST(strftime('%m', " + column + ") AS INTEGER)";
				case "Day":
					return "CAST(strftime('%d', " + column + ") AS INTEGER)";
				default:
					throw new NotSupportedException(string.Format("The member '{0}' is not supported", datePart));
			}
		}

		public override string GetLengthProperty(string column)
		{
			return "LENGTH(" + column + ")";
		}
	}
}
