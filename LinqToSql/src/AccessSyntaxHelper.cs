/*
 * Supplies the Jet forms of the fragments the base dialect leaves abstract: TOP 1 after SELECT, a
 * comma for cross joins, Nz for null replacement, and string, date and length functions built by
 * wrapping the operand texts it is given. Only Union and Concat come from the base class's set
 * operations, so Except and Intersect throw here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LinqToSql
{
	/// <summary>
	/// The Jet SQL dialect of Microsoft Access databases.
	/// </summary>
	public class AccessSyntaxHelper : SqlSyntaxHelper
	{
		public override string GetFirstKeyword()
		{
			return "TOP 1";
		}

		/// <summary>
		/// Jet has no CROSS JOIN keyword; a comma between the tables gives their product.
		/// </summary>
		public override string GetCrossJoinKeyword()
		{
			return ",";
		}

		public override string GetIsNullKeyword()
		{
			return "Nz";
		}

		public override string GetStringMethod(MethodInfo method, List<string> operands)
		{
			switch (method.Name)
			{
				case "StartsWith":
					// InStr counts from 1 and yields 0 when the text is absent, so a match at
					// position 1 means the value starts with the argument.
					return "(InStr(" + operands[0] + ", " + operands[1] + ") = 1)";
				case "EndsWith":
					return "(Right(" + operands[0] + ", Len(" + operands[1] + ")) = " + operands[1] + ")";
				case "Contains":
					return "(InStr(" + operands[0] + ", " + operands[1] + ") > 0)";
				case "Substring":
					// Substring's start is zero-based while Mid counts from 1, so Substring(2, 3)
					// becomes Mid(x, 2 + 1, 3); with no length Mid reads to the end.
					return "Mid(" + operands[0] + ", " + operands[1] + " + 1" + (operands.Count > 2 ? ", " + operands[2] : string.Empty) + ")";
				case "ToUpper":
					return "UCase(" + operands[0] + ")";
				case "ToLower":
					return "LCase(" + operands[0] + ")";
				case "IndexOf":
					// With no match InStr gives 0, which becomes the -1 that IndexOf returns.
					return "(InStr(" + operands[0] + ", " + operands[1] + ") - 1)";
				default:
					throw new NotSupportedException(string.Format("The method '{0}' is not supported", method.Name));
			}
		}

		public override string GetDateTimeProperty(string column, string datePart)
		{
			switch (datePart)
			{
				case "Year":
				case "Month":
				case "Day":
					return datePart + "(" + column + ")";
				default:
					throw new NotSupportedException(string.Format("The member '{0}' is not supported", datePart));
			}
		}

		public override string GetLengthProperty(string column)
		{
			return "Len(" + column + ")";
		}
	}
}
