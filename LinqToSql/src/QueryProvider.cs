/*
 * Implements IQueryProvider by wrapping any expression in a Query of the matching element type and
 * routing both Execute forms to one abstract method that subclasses fill in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace LinqToSql
{
	/// <summary>
	/// Builds Query&lt;T&gt; objects over expressions and leaves running them to the subclass.
	/// </summary>
	public abstract class QueryProvider : IQueryProvider
	{
		IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression expression)
		{
			return new Query<TElement>(this, expression);
		}

		IQueryable IQueryProvider.CreateQuery(Expression expression)
		{
			// The element type is read from IEnumerable<> found among the expression's type and
			// its interfaces; for an IQueryable<Order> expression it is Order, and First throws if
			// none is found.
			Type elementType = new[] { expression.Type }.Concat(expression.Type.GetInterfaces())
				.First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				.GetGenericArguments()[0];

			return (IQueryable)Activator.CreateInstance(typeof(Query<>).MakeGenericType(elementType), this, expression);
		}

		TResult IQueryProvider.Execute<TResult>(Expression expression)
		{
			return (TResult)Execute(expression);
		}

		object IQueryProvider.Execute(Expression expression)
		{
			return Execute(expression);
		}

		public abstract object Execute(Expression expression);
	}
}
