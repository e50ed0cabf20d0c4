/*
 * Holds a provider and the expression describing the query; the one-argument constructor starts a
 * table as a constant node referring to the query itself, and enumeration hands the whole
 * expression to the provider and casts its result to IEnumerable<T>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace LinqToSql
{
	/// <summary>
	/// A table, or a query composed over one. Nothing runs until it is enumerated.
	/// </summary>
	public class Query<T> : IOrderedQueryable<T>
	{
		private readonly QueryProvider provider;
		private readonly Expression expression;

		public Query(QueryProvider provider)
		{
			this.provider = provider;
			this.expression = Expression.Constant(this);
		}

		public Query(QueryProvider provider, Expression expression)
		{
			this.provider = provider;
			this.expression = expression;
		}

		public Expression Expression { get { return this.expression; } }

		public Type ElementType { get { return typeof(T); } }

		public IQueryProvider Provider { get { return this.provider; } }

		public IEnumerator<T> GetEnumerator()
		{
			return ((IEnumerable<T>)this.provider.Execute(this.expression)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
