using System;
using System.Collections.Generic;
using System.Reflection;

namespace LinqToSql
{
	/// <summary>
	/// The SQL dialect of one database engine. SqlExpressionParser asks it for every keyword and
	/// function it emits; values only ever reach the SQL as the parser's @pN parameters. The
	/// keywords that standard SQL shares are given here.
	/// </summary>
	public abstract class SqlSyntaxHelper
	{
		public virtual string GetDistinctKeyword()
		{
			return "DISTINCT";
		}

		/// <summary>
		/// Placed right after SELECT.
		/// </summary>
		public abstract string GetFirstKeyword();

		/// <summary>
		/// The whole count expression, as the parser adds no parentheses to it.
		/// </summary>
		public virtual string GetCountKeyword()
		{
			return "COUNT(*)";
		}

		public virtual string GetSumKeyword()
		{
			return "SUM";
		}

		public virtual string GetMinKeyword()
		{
			return "MIN";
		}

		public virtual string GetMaxKeyword()
		{
			return "MAX";
		}

		public virtual string GetAverageKeyword()
		{
			return "AVG";
		}

		public virtual string GetInnerJoinKeyword()
		{
			return "INNER JOIN";
		}

		public abstract string GetCrossJoinKeyword();

		/// <summary>
		/// Operation is the Queryable method name: Union, Concat, Except or Intersect.
		/// </summary>
		public virtual string GetSetOperationKeyword(string operation)
		{
			switch (operation)
			{
				case "Union":
					return "UNION";
				case "Concat":
					return "UNION ALL";
				default:
					throw new NotSupportedException(string.Format("The set operation '{0}' is not supported", operation));
			}
		}

		/// <summary>
		/// A two-argument function that yields its first argument unless that is NULL.
		/// </summary>
		public abstract string GetIsNullKeyword();

		/// <summary>
		/// Operands hold the instance first, then the arguments in declared order.
		/// </summary>
		public abstract string GetStringMethod(MethodInfo method, List<string> operands);

		/// <summary>
		/// DatePart is the name of the DateTime member read, such as Year.
		/// </summary>
		public abstract string GetDateTimeProperty(string column, string datePart);

		public abstract string GetLengthProperty(string column);
	}
}
