/*
 * Rebuilds expression trees node by node while keeping identity: each Visit method visits the
 * children, compares each result with the original by reference, and builds a new node only when
 * one differs, otherwise returning the same object. Subclasses override single Visit methods to
 * rewrite chosen nodes, and the unchanged parts are shared with the input tree. Collections pass
 * through the lazy VisitList helper so that parents can detect change by reference too. Node and
 * binding kinds outside the handled sets raise NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace LinqToSql
{
	/// <summary>
	/// Walks every node kind of an expression tree. Each Visit method returns its node unchanged
	/// unless a child came back as a different node, in which case the node is rebuilt around it.
	/// </summary>
	public abstract class ExpressionVisitor
	{
		/// <summary>
		/// Dispatches on NodeType rather than the CLR class, so each case casts to the class that
		/// node type uses; a null child, such as the absent Object of a static call, passes
		/// straight through.
		/// </summary>
		protected virtual Expression Visit(Expression exp)
		{
			if (exp == null)
			{
				return exp;
			}

			switch (exp.NodeType)
			{
				case ExpressionType.Negate:
				case ExpressionType.NegateChecked:
				case ExpressionType.Not:
				case ExpressionType.Convert:
				case ExpressionType.ConvertChecked:
				case ExpressionType.ArrayLength:
				case ExpressionType.Quote:
				case ExpressionType.TypeAs:
				case ExpressionType.UnaryPlus:
					return VisitUnary((UnaryExpression)exp);
				case ExpressionType.Add:
				case ExpressionType.AddChecked:
				case ExpressionType.Subtract:
				case ExpressionType.SubtractChecked:
				case ExpressionType.Multiply:
				case ExpressionType.MultiplyChecked:
				case ExpressionType.Divide:
				case ExpressionType.Modulo:
				case ExpressionType.Power:
				case ExpressionType.And:
				case ExpressionType.AndAlso:
				case ExpressionType.Or:
				case ExpressionType.OrElse:
				case ExpressionType.LessThan:
				case ExpressionType.LessThanOrEqual:
				case ExpressionType.GreaterThan:
				case ExpressionType.GreaterThanOrEqual:
				case ExpressionType.Equal:
				case ExpressionType.NotEqual:
				case ExpressionType.Coalesce:
				case ExpressionType.ArrayIndex:
				case ExpressionType.RightShift:
				case ExpressionType.LeftShift:
				case ExpressionType.ExclusiveOr:
					return VisitBinary((BinaryExpression)exp);
				case ExpressionType.TypeIs:
					return VisitTypeIs((TypeBinaryExpression)exp);
				case ExpressionType.Conditional:
					return VisitConditional((ConditionalExpression)exp);
				case ExpressionType.Constant:
					return VisitConstant((ConstantExpression)exp);
				case ExpressionType.Parameter:
					return VisitParameter((ParameterExpression)exp);
				case ExpressionType.MemberAccess:
					return VisitMemberAccess((MemberExpression)exp);
				case ExpressionType.Call:
					return VisitMethodCall((MethodCallExpression)exp);
				case ExpressionType.Lambda:
					return VisitLambda((LambdaExpression)exp);
				case ExpressionType.New:
					return VisitNew((NewExpression)exp);
				case ExpressionType.NewArrayInit:
				case ExpressionType.NewArrayBounds:
					return VisitNewArray((NewArrayExpression)exp);
				case ExpressionType.Invoke:
					return VisitInvocation((InvocationExpression)exp);
				case ExpressionType.MemberInit:
					return VisitMemberInit((MemberInitExpression)exp);
				case ExpressionType.ListInit:
					return VisitListInit((ListInitExpression)exp);
				default:
					throw new NotSupportedException(string.Format("Unhandled expression type: '{0}'", exp.NodeType));
			}
		}

		/// <summary>
		/// Object initializer bindings are a plain assignment, a nested member initializer or a
		/// collection initializer; each goes to its own method and any other kind throws.
		/// </summary>
		protected virtual MemberBinding VisitBinding(MemberBinding binding)
		{
			switch (binding.BindingType)
			{
				case MemberBindingType.Assignment:
					return VisitMemberAssignment((MemberAssignment)binding);
				case MemberBindingType.MemberBinding:
					return VisitMemberMemberBinding((MemberMemberBinding)binding);
				case MemberBindingType.ListBinding:
					return VisitMemberListBinding((MemberListBinding)binding);
				default:
					throw new NotSupportedException(string.Format("Unhandled binding type '{0}'", binding.BindingType));
			}
		}

		protected virtual ElementInit VisitElementInitializer(ElementInit initializer)
		{
			// An ElementInit is one Add call of a collection initializer; only its arguments can
			// change, and the same Add method is kept.
			ReadOnlyCollection<Expression> arguments = VisitExpressionList(initializer.Arguments);
			if (arguments != initializer.Arguments)
			{
				return Expression.ElementInit(initializer.AddMethod, arguments);
			}

			return initializer;
		}

		protected virtual Expression VisitUnary(UnaryExpression u)
		{
			Expression operand = Visit(u.Operand);
			if (operand != u.Operand)
			{
				// Passing u.Type keeps a Convert's target type, and u.Method keeps a user-defined
				// operator bound.
				return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
			}

			return u;
		}

		protected virtual Expression VisitBinary(BinaryExpression b)
		{
			Expression left = Visit(b.Left);
			Expression right = Visit(b.Right);
			// Conversion is set only on a coalesce with a conversion lambda; Visit returns null
			// for null, so an absent conversion compares equal and causes no rebuild.
			Expression conversion = Visit(b.Conversion);
			if (left != b.Left || right != b.Right || conversion != b.Conversion)
			{
				// MakeBinary takes no conversion lambda, so a coalesce that has one is rebuilt
				// through Expression.Coalesce to keep it.
				if (b.NodeType == ExpressionType.Coalesce && b.Conversion != null)
				{
					return Expression.Coalesce(left, right, conversion as LambdaExpression);
				}

				// IsLiftedToNull and Method carry over so a lifted comparison still yields bool?
				// and a user-defined operator stays bound.
				return Expression.MakeBinary(b.NodeType, left, right, b.IsLiftedToNull, b.Method);
			}

			return b;
		}

		protected virtual Expression VisitTypeIs(TypeBinaryExpression b)
		{
			Expression expr = Visit(b.Expression);
			if (expr != b.Expression)
			{
				return Expression.TypeIs(expr, b.TypeOperand);
			}

			return b;
		}

		protected virtual Expression VisitConstant(ConstantExpression c)
		{
			return c;
		}

		protected virtual Expression VisitConditional(ConditionalExpression c)
		{
			Expression test = Visit(c.Test);
			Expression ifTrue = Visit(c.IfTrue);
			Expression ifFalse = Visit(c.IfFalse);
			if (test != c.Test || ifTrue != c.IfTrue || ifFalse != c.IfFalse)
			{
				return Expression.Condition(test, ifTrue, ifFalse);
			}

			return c;
		}

		protected virtual Expression VisitParameter(ParameterExpression p)
		{
			return p;
		}

		protected virtual Expression VisitMemberAccess(MemberExpression m)
		{
			Expression exp = Visit(m.Expression);
			if (exp != m.Expression)
			{
				return Expression.MakeMemberAccess(exp, m.Member);
			}

			return m;
		}

		protected virtual Expression VisitMethodCall(MethodCallExpression m)
		{
			Expression obj = Visit(m.Object);
			IEnumerable<Expression> args = VisitExpressionList(m.Arguments);
			// VisitExpressionList hands back the original collection when no argument changed, so
			// reference inequality here means at least one argument was rewritten.
			if (obj != m.Object || args != m.Arguments)
			{
				return Expression.Call(obj, m.Method, args);
			}

			return m;
		}

		/// <summary>
		/// Returns the original collection when no element changed, so callers can compare by
		/// reference.
		/// </summary>
		protected virtual ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
		{
			return VisitList(original, Visit);
		}

		protected virtual MemberAssignment VisitMemberAssignment(MemberAssignment assignment)
		{
			Expression e = Visit(assignment.Expression);
			if (e != assignment.Expression)
			{
				return Expression.Bind(assignment.Member, e);
			}

			return assignment;
		}

		protected virtual MemberMemberBinding VisitMemberMemberBinding(MemberMemberBinding binding)
		{
			IEnumerable<MemberBinding> bindings = VisitBindingList(binding.Bindings);
			if (bindings != binding.Bindings)
			{
				return Expression.MemberBind(binding.Member, bindings);
			}

			return binding;
		}

		protected virtual MemberListBinding VisitMemberListBinding(MemberListBinding binding)
		{
			IEnumerable<ElementInit> initializers = VisitElementInitializerList(binding.Initializers);
			if (initializers != binding.Initializers)
			{
				return Expression.ListBind(binding.Member, initializers);
			}

			return binding;
		}

		protected virtual IEnumerable<MemberBinding> VisitBindingList(ReadOnlyCollection<MemberBinding> original)
		{
			return VisitList(original, VisitBinding);
		}

		protected virtual IEnumerable<ElementInit> VisitElementInitializerList(ReadOnlyCollection<ElementInit> original)
		{
			return VisitList(original, VisitElementInitializer);
		}

		private static ReadOnlyCollection<T> VisitList<T>(ReadOnlyCollection<T> original, Func<T, T> visit)
			where T : class
		{
			// Copies lazily: the list is created only at the first changed item, seeded with the
			// unchanged items before it, and every later item is appended whether changed or not.
			// For items A, B, C where only B changes, the result is A, B', C; if none change, the
			// original collection itself is returned.
			List<T> list = null;
			for (int i = 0; i < original.Count; i++)
			{
				T item = visit(original[i]);
				if (list != null)
				{
					list.Add(item);
				}
				else if (item != original[i])
				{
					list = new List<T>(original.Take(i));
					list.Add(item);
				}
			}

			return list != null ? list.AsReadOnly() : original;
		}

		/// <summary>
		/// A changed body keeps the lambda's delegate type while its type is the same; a body of
		/// another type, such as an int? member in place of its Value, gets a delegate type that
		/// follows it.
		/// </summary>
		protected virtual Expression VisitLambda(LambdaExpression lambda)
		{
			Expression body = Visit(lambda.Body);
			if (body != lambda.Body)
			{
				if (body.Type == lambda.Body.Type)
				{
					// Reusing lambda.Type keeps the original delegate type, such as a custom
					// delegate, which inference from the body and parameters alone would replace
					// with a Func or Action.
					return Expression.Lambda(lambda.Type, body, lambda.Parameters);
				}

				return Expression.Lambda(body, lambda.Parameters);
			}

			return lambda;
		}

		protected virtual NewExpression VisitNew(NewExpression nex)
		{
			IEnumerable<Expression> args = VisitExpressionList(nex.Arguments);
			if (args != nex.Arguments)
			{
				// Members is set when each argument feeds a named member, as in an anonymous
				// type's new { c.Name }; passing it again keeps that pairing on the rebuilt node.
				if (nex.Members != null)
				{
					return Expression.New(nex.Constructor, args, nex.Members);
				}

				return Expression.New(nex.Constructor, args);
			}

			return nex;
		}

		protected virtual Expression VisitMemberInit(MemberInitExpression init)
		{
			// VisitNew returns NewExpression rather than Expression, so the rebuilt constructor is
			// still a valid argument to MemberInit and ListInit.
			NewExpression n = VisitNew(init.NewExpression);
			IEnumerable<MemberBinding> bindings = VisitBindingList(init.Bindings);
			if (n != init.NewExpression || bindings != init.Bindings)
			{
				return Expression.MemberInit(n, bindings);
			}

			return init;
		}

		protected virtual Expression VisitListInit(ListInitExpression init)
		{
			NewExpression n = VisitNew(init.NewExpression);
			IEnumerable<ElementInit> initializers = VisitElementInitializerList(init.Initializers);
			if (n != init.NewExpression || initializers != init.Initializers)
			{
				return Expression.ListInit(n, initializers);
			}

			return init;
		}

		protected virtual Expression VisitNewArray(NewArrayExpression na)
		{
			IEnumerable<Expression> exprs = VisitExpressionList(na.Expressions);
			if (exprs != na.Expressions)
			{
				// Init arrays list element values and Bounds arrays list dimension sizes; both are
				// rebuilt from the element type, since na.Type is the array type itself.
				if (na.NodeType == ExpressionType.NewArrayInit)
				{
					return Expression.NewArrayInit(na.Type.GetElementType(), exprs);
				}

				return Expression.NewArrayBounds(na.Type.GetElementType(), exprs);
			}

			return na;
		}

		protected virtual Expression VisitInvocation(InvocationExpression iv)
		{
			IEnumerable<Expression> args = VisitExpressionList(iv.Arguments);
			// Arguments are visited before the invoked expression, the reverse of their order in
			// source, which is the order subclass overrides see them.
			Expression expr = Visit(iv.Expression);
			if (args != iv.Arguments || expr != iv.Expression)
			{
				return Expression.Invoke(expr, args);
			}

			return iv;
		}
	}
}
