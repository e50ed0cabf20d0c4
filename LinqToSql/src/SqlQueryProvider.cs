using System.Data.Common;
using System.Linq.Expressions;

namespace LinqToSql
{
	/// <summary>
	/// Runs queries as SQL of the given dialect over the given connection, which must be
	/// ICloneable: each query opens a clone of it.
	/// </summary>
	public class SqlQueryProvider : QueryProvider
	{
		private readonly DbConnection connection;
		private readonly SqlSyntaxHelper syntaxHelper;

		public SqlQueryProvider(DbConnection connection, SqlSyntaxHelper syntaxHelper)
		{
			this.connection = connection;
			this.syntaxHelper = syntaxHelper;
		}

		public override object Execute(Expression expression)
		{
			return SqlExpressionParser.ExecuteExpression(connection, expression, syntaxHelper);
		}
	}
}
