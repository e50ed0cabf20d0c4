using System.Collections.Generic;
using System.Linq.Expressions;

namespace LinqToSql
{
	/// <summary>
	/// Replaces every subtree that does not depend on a lambda parameter with a constant holding
	/// its value, so captured variables and calls such as DateTime.Parse reach the SQL as values.
	/// </summary>
	public static class Evaluator
	{
		public static Expression PartialEval(Expression expression)
		{
			return new SubtreeEvaluator(new Nominator().Nominate(expression)).Evaluate(expression);
		}

		/// <summary>
		/// Evaluates the largest subtrees the nominator marked, top down.
		/// </summary>
		private class SubtreeEvaluator : ExpressionVisitor
		{
			private readonly HashSet<Expression> candidates;

			public SubtreeEvaluator(HashSet<Expression> candidates)
			{
				this.candidates = candidates;
			}

			public Expression Evaluate(Expression expression)
			{
				return Visit(expression);
			}

			protected override Expression Visit(Expression exp)
			{
				if (exp == null)
				{
					return null;
				}

				if (candidates.Contains(exp))
				{
					return EvaluateSubtree(exp);
				}

				return base.Visit(exp);
			}

			private static Expression EvaluateSubtree(Expression e)
			{
				if (e.NodeType == ExpressionType.Constant)
				{
					return e;
				}

				object value = Expression.Lambda(e).Compile().DynamicInvoke(null);

				return Expression.Constant(value, e.Type);
			}
		}

		/// <summary>
		/// Marks, bottom up, every node none of whose descendants is a parameter. A lambda is
		/// never marked, so quoted lambdas stay trees.
		/// </summary>
		private class Nominator : ExpressionVisitor
		{
			private HashSet<Expression> candidates;
			private bool cannotBeEvaluated;

			public HashSet<Expression> Nominate(Expression expression)
			{
				candidates = new HashSet<Expression>();
				Visit(expression);

				return candidates;
			}

			protected override Expression Visit(Expression expression)
			{
				if (expression == null)
				{
					return null;
				}

				bool saveCannotBeEvaluated = cannotBeEvaluated;
				cannotBeEvaluated = false;

				base.Visit(expression);

				if (!cannotBeEvaluated)
				{
					if (expression.NodeType != ExpressionType.Parameter && expression.NodeType != ExpressionType.Lambda)
					{
						candidates.Add(expression);
					}
					else
					{
						cannotBeEvaluated = true;
					}
				}

				cannotBeEvaluated |= saveCannotBeEvaluated;

				return expression;
			}
		}
	}
}
