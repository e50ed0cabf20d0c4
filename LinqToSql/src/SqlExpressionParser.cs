/*
 * Translates LINQ query trees built from Queryable and Enumerable calls into SQL text and runs
 * that text on a DbConnection. Translators are cached by syntax helper type and tree text.
 * Translating partially evaluates the tree and visits its calls from the outermost inward. Select,
 * Where, Join, SelectMany, ordering and set operations go to nested handlers, and other calls are
 * queued for replay in memory. Handlers write columns as type-GUID placeholders, which
 * EmitSelectStatement replaces with aliases such as t0. Executing binds the constants as @p
 * parameters, maps each row through a compiled binder and replays the queued calls over the rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace LinqToSql
{
	/// <summary>
	/// One instance is one SQL statement: the top-level query, a join side, a set operand or a
	/// subquery. Each has its own handlers and text, and nested instances reach the enclosing one
	/// through outerStatement.
	/// </summary>
	public class SqlExpressionParser : ExpressionVisitor
	{
		/// <summary>
		/// Translators keyed by the syntax helper's type GUID and the unevaluated tree text. Later
		/// calls with the same query shape reuse the cached translator, so its fields must not
		/// change after Translate; Execute only reads them.
		/// </summary>
		private static readonly ThreadSafeCache<string, SqlExpressionParser> parserCache =
			new ThreadSafeCache<string, SqlExpressionParser>();

		/// <summary>
		/// Compiled delegates that apply one Queryable call to an in-memory source, keyed in
		/// GetQueryableExecutor.
		/// </summary>
		private static readonly ThreadSafeCache<string, Delegate> queryableExecutorCache =
			new ThreadSafeCache<string, Delegate>();

		/// <summary>
		/// The enclosing statement of a join side, set operand or subquery, and null for the
		/// top-level statement, which alone emits ORDER BY. ParameterCount falls back to it, so
		/// nested placeholders continue its numbering.
		/// </summary>
		private readonly SqlExpressionParser outerStatement;
		/// <summary>
		/// Fixed at construction. Any value but None makes the select list an aggregate over the
		/// selector, which the subqueries built for Any, All and aggregate calls rely on.
		/// </summary>
		private readonly AggregateType aggregateType;
		/// <summary>
		/// Filled while visiting, and EmitSelectStatement reads whichever are non-null. A further
		/// Select or Where is merged into the existing handler, not put in its place.
		/// </summary>
		private SelectHandler selectHandler;
		private WhereHandler whereHandler;
		private JoinHandler joinHandler;
		private CrossJoinHandler crossJoinHandler;
		private SetOperationHandler setOperationHandler;
		/// <summary>
		/// Supplies the dialect's keywords and function forms. Its type is part of the cache key,
		/// so two dialects never share SQL text.
		/// </summary>
		private readonly SqlSyntaxHelper syntaxHelper;

		// A subquery met while a lambda is reduced continues from that lambda's numbering.
		private readonly int? parameterBaseIndex;

		/// <summary>
		/// Top-level statement. Level -1 makes its handlers work at level 0, so its own table alias
		/// is t0.
		/// </summary>
		private SqlExpressionParser(SqlSyntaxHelper syntaxHelper)
			: this(-1, null, syntaxHelper)
		{
		}

		/// <summary>
		/// Nested statement one level inside outerStatement. Without handlers of its own yet, it
		/// numbers placeholders after the enclosing statement.
		/// </summary>
		private SqlExpressionParser(int indentLevel, SqlExpressionParser outerStatement, SqlSyntaxHelper syntaxHelper)
			: this(indentLevel, outerStatement, AggregateType.None, syntaxHelper)
		{
		}

		/// <summary>
		/// Statement text. Once it is non-empty, Translate returns it without visiting again, so
		/// each instance translates one tree.
		/// </summary>
		private readonly StringBuilder sb = new StringBuilder();
		/// <summary>
		/// Handlers get indentLevel + 1, which sets both their tab indentation and their alias tN.
		/// </summary>
		private readonly int indentLevel = -1;

		/// <summary>
		/// Calls left for LINQ to Objects, enqueued in visiting order with the outermost call
		/// first. Execute turns them into a stack with the innermost call on top, so they are
		/// applied in the order the query wrote them.
		/// </summary>
		private readonly Queue<MethodCallExpression> queryableMethods =
			new Queue<MethodCallExpression>();
		/// <summary>
		/// Distinct, First and FirstOrDefault without a predicate, which also become keywords after
		/// SELECT. They stay queued as well, so the in-memory replay still applies them to the rows
		/// the SQL returns.
		/// </summary>
		private readonly Stack<MethodCallExpression> optimizableQueryableMethods =
			new Stack<MethodCallExpression>();

		// The partially evaluated tree this statement was translated from.
		private Expression translatedExpression;

		/// <summary>
		/// Element types of groupings met in handler parameters, keyed by type GUID. A later lambda
		/// over such a type is then also treated as grouped and replayed in memory.
		/// </summary>
		private readonly Dictionary<Guid, Type> typesFromGroupBy =
			new Dictionary<Guid, Type>();

		/// <summary>
		/// Pushed in visiting order, so the innermost ordering call ends on top. GetReturnType
		/// peeks it, and EmitOrderBy puts the orderings in SQL order.
		/// </summary>
		private Stack<OrderByHandler> orderByHandlers =
			new Stack<OrderByHandler>();

		/// <summary>
		/// All constructors end here. parameterBaseIndex is given only for subqueries built inside
		/// a lambda.
		/// </summary>
		private SqlExpressionParser(
			int indentLevel,
			SqlExpressionParser outerStatement,
			AggregateType aggregateType,
			SqlSyntaxHelper syntaxHelper,
			int? parameterBaseIndex = null)
		{
			this.indentLevel = indentLevel;
			this.outerStatement = outerStatement;
			this.aggregateType = aggregateType;
			this.syntaxHelper = syntaxHelper;
			this.parameterBaseIndex = parameterBaseIndex;
		}

		/// <summary>
		/// Returns the SQL of a cached or new translator. An untranslated constant source yields an
		/// empty string.
		/// </summary>
		public static string TranslateExpression(Expression expression, SqlSyntaxHelper syntaxHelper)
		{
			SqlExpressionParser sqlParser = GetSqlExpressionParser(expression, syntaxHelper);

			return sqlParser.GetSQLStatement();
		}

		/// <summary>
		/// Returns an Executor or, when calls are replayed, the result of the last replayed call,
		/// which may be a single element rather than a sequence.
		/// </summary>
		public static object ExecuteExpression(DbConnection connection, Expression expression, SqlSyntaxHelper syntaxHelper)
		{
			return GetSqlExpressionParser(expression, syntaxHelper).Execute(connection, expression);
		}

		private static SqlExpressionParser GetSqlExpressionParser(Expression expression, SqlSyntaxHelper syntaxHelper)
		{
			// The key is built from the tree before partial evaluation. Captured variables
			// therefore appear as member accesses, and queries differing only in their values
			// share one SQL text. Executor collects those values on each execution, and Execute
			// takes the calls replayed in memory and the projection from that execution's tree.
			string key = GetTypeGuid(syntaxHelper.GetType()) + expression.ToString();
			if (parserCache.ContainsKey(key))
			{
				return parserCache[key];
			}

			// On a miss the translator is built and translated before it is stored, so a cached
			// entry holds finished text.
			SqlExpressionParser sqlParser = new SqlExpressionParser(syntaxHelper);
			sqlParser.Translate(expression);
			parserCache.TryAdd(key, sqlParser);

			return sqlParser;
		}

		/// <summary>
		/// Runs this statement for a tree with the same text as the one translated; the tree may
		/// hold other captured values.
		/// </summary>
		private object Execute(DbConnection connection, Expression expression)
		{
			// A constant source was not translated, so a table alone is read through a select of
			// its rows.
			if (expression.NodeType == ExpressionType.Constant)
			{
				// The wrapped tree has its own cache key and is translated and executed like any
				// other query.
				ParameterExpression row = Expression.Parameter(expression.Type.GetGenericArguments()[0], "row");
				Expression selectAll = Expression.Call(
					typeof(Queryable), "Select", new[] { row.Type, row.Type }, expression, Expression.Quote(Expression.Lambda(row, row)));

				return ExecuteExpression(connection, selectAll, syntaxHelper);
			}

			// Each run evaluates its own captured values; the cached statement supplies only the
			// SQL shape.
			Expression evaluatedExpression = Evaluator.PartialEval(expression);
			Dictionary<Expression, Expression> nodesOfThisRun = GetNodesOfThisRun(evaluatedExpression);
			// The cached selector is looked up in this run's tree, so the binder projects with
			// this run's lambda and its values.
			LambdaExpression selector =
				(LambdaExpression)nodesOfThisRun[selectHandler.Selector];
			// The same lookup gives the replayed calls, whose lambdas carry this run's values.
			MethodCallExpression[] replayedMethods =
				queryableMethods.Select(m => (MethodCallExpression)nodesOfThisRun[m]).ToArray();
			// T is the selector's result type, matching the Func<DbDataReader, T> the binder
			// compiles to.
			Type executorType =
				typeof(Executor<>).MakeGenericType(selector.Body.Type);
			// Executor collects the parameter values from the partially evaluated tree, passing over
			// the calls replayed in memory. The binder maps each row through this run's selector of
			// this statement's select handler.
			object executor =
				Activator.CreateInstance(executorType, connection, this, evaluatedExpression, Binder.GetBinder(selector), replayedMethods);

			// With nothing to replay, the Executor is the enumerable result and runs its SQL when
			// first enumerated.
			if (queryableMethods.Count == 0)
			{
				return executor;
			}

			// A Stack built from the array pushes its elements in order, so the innermost queued
			// call is popped and applied first.
			return ExecuteQueryableMethod(executor, new Stack<MethodCallExpression>(replayedMethods));
		}

		/// <summary>
		/// A cached statement keeps the calls and lambdas of the tree it was translated from, with
		/// that run's values. This run's tree holds its own at the same places.
		/// </summary>
		private Dictionary<Expression, Expression> GetNodesOfThisRun(Expression evaluatedExpression)
		{
			// A selector built for the statement, not taken from a call, is used as it is.
			Dictionary<Expression, Expression> nodesOfThisRun = new Dictionary<Expression, Expression>();
			nodesOfThisRun[selectHandler.Selector] = selectHandler.Selector;
			// Every call and lambda reachable through call arguments and lambda bodies is paired
			// with the node at the same place in this run's tree. This overwrites the entry above
			// when the selector is found there.
			MapNodesOfThisRun(translatedExpression, evaluatedExpression, nodesOfThisRun);

			// A join's result selector is rewritten over one row type, and so is this run's.
			if (joinHandler != null && selectHandler.Selector == joinHandler.Selector)
			{
				// Only the join's result selector occurs in the tree, so this run's copy is taken
				// from there and rewritten by MakeSelector like the cached one.
				nodesOfThisRun[selectHandler.Selector] =
					new MakeSelector((LambdaExpression)nodesOfThisRun[joinHandler.ResultSelector]).Selector;
			}

			return nodesOfThisRun;
		}

		/// <summary>
		/// Walks both trees in step and expects them to have the same shape. It descends only
		/// through lambda bodies and call arguments, because only calls and lambdas are looked up;
		/// the keys are the cached tree's node objects.
		/// </summary>
		private static void MapNodesOfThisRun(Expression translated, Expression current, Dictionary<Expression, Expression> nodesOfThisRun)
		{
			translated = StripQuotes(translated);
			current = StripQuotes(current);
			nodesOfThisRun[translated] = current;

			if (translated.NodeType == ExpressionType.Lambda)
			{
				MapNodesOfThisRun(((LambdaExpression)translated).Body, ((LambdaExpression)current).Body, nodesOfThisRun);
			}
			else if (translated.NodeType == ExpressionType.Call)
			{
				for (int i = 0; i < ((MethodCallExpression)translated).Arguments.Count; i++)
				{
					MapNodesOfThisRun(((MethodCallExpression)translated).Arguments[i], ((MethodCallExpression)current).Arguments[i], nodesOfThisRun);
				}
			}
		}

		/// <summary>
		/// Applies the popped call to the current result and recurses with its output until the
		/// stack is empty. AsQueryable wraps the rows in an EnumerableQuery, so the compiled
		/// Queryable call runs in memory.
		/// </summary>
		private object ExecuteQueryableMethod(object executor, Stack<MethodCallExpression> queryableMethods)
		{
			MethodCallExpression queryableMethod = queryableMethods.Pop();
			Delegate queryableExecutor = GetQueryableExecutor(queryableMethod);
			IQueryable executorQueryable = ((IEnumerable)executor).AsQueryable();
			if (queryableMethods.Count == 0)
			{
				return queryableExecutor.DynamicInvoke(executorQueryable);
			}

			// Only the last replayed call may return a non-sequence, such as First.
			return ExecuteQueryableMethod(
				queryableExecutor.DynamicInvoke(executorQueryable),
				queryableMethods);
		}

		/// <summary>
		/// Builds and caches the delegate source =&gt; Method(source, other arguments) for one
		/// call.
		/// </summary>
		private static Delegate GetQueryableExecutor(MethodCallExpression queryableMethod)
		{
			// Argument 0 is replaced by a parameter of the type the call declares, so ThenBy gets
			// its IOrderedQueryable. The other arguments, such as quoted lambdas, are reused unchanged.
			Expression[] methodArguments =
				queryableMethod.Arguments.Where(
					(arg, index) => {
						return index != 0;
					}
				).ToArray();

			// For generic types GetTypeGuid hashes the generic definition. These two parts
			// therefore tell IQueryable from IOrderedQueryable but not one element type from
			// another; the call text carries the rest.
			string key = GetTypeGuid(queryableMethod.Type) +
				GetTypeGuid(queryableMethod.Arguments[0].Type).ToString() +
				queryableMethod.ToString();

			if (queryableExecutorCache.ContainsKey(key))
			{
				return queryableExecutorCache[key];
			}

			Type queryableType = queryableMethod.Method.GetParameters()[0].ParameterType;

			Expression[] arguments = new Expression[methodArguments.Length + 1];
			ParameterExpression queryableParameter =
				Expression.Parameter(queryableType, "source");
			arguments[0] = queryableParameter;

			for (int i = 0; i < methodArguments.Length; i++)
			{
				arguments[i + 1] = methodArguments[i];
			}

			LambdaExpression expression =
				Expression.Lambda(
					Expression.Call(queryableMethod.Method, arguments),
					queryableParameter);

			// The compiled lambda takes the in-memory source as its only argument, which
			// ExecuteQueryableMethod passes through DynamicInvoke.
			Delegate queryableExecutor = expression.Compile();

			queryableExecutorCache.TryAdd(key, queryableExecutor);

			return queryableExecutor;
		}

		private string Translate(Expression expression)
		{
			// do not convert non-sql queries e.g. composed on e.g. Northwind.Countries where Northwind is an array
			if (expression.NodeType == ExpressionType.Constant && (expression as ConstantExpression).Type != typeof(Object))
			{
				// Execute handles this case for a table by wrapping it in a Select before
				// translating.
				return string.Empty;
			}

			// A second call returns the existing text unchanged and ignores the tree it is given.
			if (sb.Length != 0)
			{
				return sb.ToString();
			}

			// Stored for Execute, which pairs its nodes with the nodes of each later run's tree.
			translatedExpression = Evaluator.PartialEval(expression);
			// Visiting fills the handlers and the queued calls; nothing is written until
			// EmitSelectStatement.
			Visit(translatedExpression);

			EmitSelectStatement();

			return sb.ToString();
		}

		#region Protected Methods

		/// <summary>
		/// Visits Queryable and Enumerable calls from the outermost inward, and each case visits
		/// Arguments[0] to reach its source. A method declared anywhere else throws
		/// NotSupportedException.
		/// </summary>
		protected override Expression VisitMethodCall(MethodCallExpression m)
		{
			if (m.Method.DeclaringType == typeof(Queryable) || m.Method.DeclaringType == typeof(Enumerable))
			{
				// A set operation is emitted alone, so the calls over it are replayed in memory.
				if (!IsSetOperation(m) && IsOverSetOperation(m.Arguments[0]))
				{
					// Arguments[0] is still visited, so the set operation beneath this call is
					// reached and handled.
					queryableMethods.Enqueue(m);
					Visit(m.Arguments[0]);
					return m;
				}

				switch (m.Method.Name)
				{
					case "Select":
						// The first Select met is the outermost one and defines the row the binder
						// builds. It returns false only when its parameter is a grouping, and the
						// Select then runs in memory.
						if (!GetSelectHandler(m))
						{
							queryableMethods.Enqueue(m);
						}
						Visit(m.Arguments[0]);
						break;
					case "Join":
						// The handler translates both sides and visits the inner source itself;
						// the outer source is visited here.
						joinHandler =
							JoinHandler.GetJoinHandler(this, indentLevel + 1, m);
						Visit(m.Arguments[0]);
						break;
					case "SelectMany":
						// The handler visits the collection selector's body; the first source is
						// visited here.
						crossJoinHandler =
							CrossJoinHandler.GetCrossJoinHandler(this, indentLevel + 1, m);
						Visit(m.Arguments[0]);
						break;
					case "Where":
						// The first Where met, the outermost one, creates the handler, and inner
						// ones add AND criteria.
						if (!GetWhereHandler(m))
						{
							queryableMethods.Enqueue(m);
						}
						Visit(m.Arguments[0]);
						break;
					case "OrderBy":
					case "OrderByDescending":
					case "ThenBy":
					case "ThenByDescending":
						// Each ordering gets its own handler. An ordering over a grouping falls
						// back to memory.
						if (!GetOrderByHandler(m))
						{
							queryableMethods.Enqueue(m);
						}
						Visit(m.Arguments[0]);
						break;
					case "Distinct":
					case "First":
					case "FirstOrDefault":
						// Every such call is queued, and only the parameterless form is also
						// pushed as a SELECT keyword. First with a predicate is therefore applied
						// only in memory.
						TryOptimize(m);
						Visit(m.Arguments[0]);
						break;
					case "Concat":
					case "Except":
					case "Intersect":
					case "Union":
						// A third argument, an equality comparer, sends the set operation to
						// memory.
						if (m.Arguments.Count != 2)
						{
							queryableMethods.Enqueue(m);
							Visit(m.Arguments[0]);
							break;
						}
						// The handler visits both operands itself, so no Visit follows here.
						setOperationHandler = SetOperationHandler.GetSetOperationHandler(this, indentLevel + 1, m);
						break;
					default:
						// Any other call, such as Take, Count or GroupBy, runs in memory over the
						// rows of the SQL beneath it.
						queryableMethods.Enqueue(m);
						Visit(m.Arguments[0]);
						break;
				}
			}
			else
			{
				throw new NotSupportedException(string.Format("The method '{0}' is not supported", m.Method.Name));
			}

			return m;
		}

		#endregion

		/// <summary>
		/// Later Selects are inner ones. They are kept as nested handlers, whose aliases are
		/// replaced before the outer Select's own.
		/// </summary>
		private bool GetSelectHandler(MethodCallExpression m)
		{
			if (selectHandler == null)
			{
				selectHandler =
					SelectHandler.GetSelectHandler(
						this, indentLevel + 1, m, this.aggregateType);

				return selectHandler != null;
			}

			selectHandler.AddNestedSelect(m);

			return true;
		}

		/// <summary>
		/// Returns false only when the first Where's parameter is a grouping; every later Where is
		/// merged into the handler.
		/// </summary>
		private bool GetWhereHandler(MethodCallExpression m)
		{
			if (whereHandler == null)
			{
				// The criteria continue numbering after this statement's select list, or after its
				// enclosing statement, so placeholders stay unique in the combined SQL.
				int parameterCount = ParameterCount;
				whereHandler =
					WhereHandler.GetWhereHandler(this, indentLevel + 1, m, parameterCount);

				return whereHandler != null;
			}

			whereHandler.AddCriteria(m);

			return true;
		}

		/// <summary>
		/// Every translatable ordering is kept. An ordering over a grouping returns false and is
		/// queued.
		/// </summary>
		private bool GetOrderByHandler(MethodCallExpression m)
		{
			OrderByHandler orderByHandler =
				OrderByHandler.GetOrderByHandler(this, indentLevel + 1, m);

			if (orderByHandler != null)
			{
				orderByHandlers.Push(orderByHandler);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only the one-argument forms carry no predicate, so only they can become SELECT keywords.
		/// </summary>
		private void TryOptimize(MethodCallExpression m)
		{
			if (m.Arguments.Count == 1)
			{
				optimizableQueryableMethods.Push(m);
			}

			queryableMethods.Enqueue(m);
		}

		/// <summary>
		/// Writes the clauses in SQL order and then replaces the placeholders across the whole text
		/// at once, because a clause can name a type whose alias another handler owns.
		/// </summary>
		private void EmitSelectStatement()
		{
			if (setOperationHandler != null)
			{
				// Execute still needs a selector: either a Select taken from an operand visited
				// into this statement, or one built from the return type.
				InitSelectHandler();

				// The operands bring their own clauses, and calls over the set operation were
				// queued to run in memory.
				sb.Append(setOperationHandler.GetSetOperationClause());

				return;
			}

			GetSelectClause();

			GetJoinClause();

			GetCrossJoinClause();

			GetWhereClause();

			GetOrderByClause();

			string aliasedSQL = sb.ToString();
			sb.Length = 0;
			sb.Append(ReplaceAliases(aliasedSQL));
		}


		/// <summary>
		/// Provides a select handler when the tree had no translatable Select. A join or cross join
		/// supplies its rewritten result selector; otherwise an identity select over the return
		/// type lists every value-typed column.
		/// </summary>
		private void InitSelectHandler()
		{
			if (selectHandler != null)
			{
				return;
			}

			if (joinHandler != null)
			{
				// The source is an IQueryable of KeyValuePair<left, right>, the parameter type
				// MakeSelector gave the selector.
				selectHandler =
					SelectHandler.GetSelectHandler(
					this,
					indentLevel + 1,
					QueryableMethodsProvider.GetSelectCall(
					joinHandler.Selector.Parameters[0].Type,
					joinHandler.Selector),
					aggregateType);

				return;
			}
			else if (crossJoinHandler != null)
			{
				selectHandler =
					SelectHandler.GetSelectHandler(
					this,
					indentLevel + 1,
					QueryableMethodsProvider.GetSelectCall(crossJoinHandler.Selector),
					aggregateType);

				return;
			}

			Type returnType = GetReturnType();
			if (returnType == null)
			{
				// Reached when no handler and no queued call names a row type.
				throw new InvalidOperationException("Cannot translate statement");
			}

			selectHandler =
				SelectHandler.GetSelectHandler(
				this,
				indentLevel + 1,
				returnType,
				aggregateType);
		}

		/// <summary>
		/// A table and its alias follow FROM only when there is no join. With a join, the join
		/// clause names both tables after the bare FROM.
		/// </summary>
		private void GetSelectClause()
		{
			InitSelectHandler();

			sb.Append(selectHandler.GetSelectClause(crossJoinHandler == null && joinHandler == null, optimizableQueryableMethods));
		}

		private void GetJoinClause()
		{
			if (joinHandler != null)
			{
				sb.Append(joinHandler.GetJoinClause());
			}
		}

		private void GetCrossJoinClause()
		{
			if (crossJoinHandler != null)
			{
				sb.Append(crossJoinHandler.GetCrossJoinClause());
			}
		}

		private void GetWhereClause()
		{
			if (whereHandler != null)
			{
				sb.Append(whereHandler.GetWhereClause());
			}
		}

		/// <summary>
		/// Only the top-level statement orders its rows. Orderings inside join sides, set operands
		/// and subqueries are left out of the SQL.
		/// </summary>
		private void GetOrderByClause()
		{
			if (IsTopLevelOrderBy())
			{
				EmitOrderBy();
				sb.Append(Environment.NewLine);
			}
		}

		private bool IsTopLevelOrderBy()
		{
			return orderByHandlers.Count > 0 && outerStatement == null;
		}

		private void EmitOrderBy()
		{
			// ThenBy is visited before its OrderBy, so the stack enumerates the calls in written
			// order. In LINQ a later OrderBy sorts first and the orderings before it only break
			// its ties, so each OrderBy and its ThenBys move in front of them:
			// OrderBy(a).ThenBy(b).OrderBy(c) gives "ORDER BY c, a, b". Repeated clauses are
			// dropped.
			List<OrderByHandler> orderedHandlers = new List<OrderByHandler>();
			int position = 0;
			foreach (OrderByHandler handler in orderByHandlers)
			{
				// Suppose the stack enumerates OrderBy(a), ThenBy(b), OrderBy(c). a resets the
				// position to 0 and goes first, and b goes to position 1. c resets the position to
				// 0 and is inserted before both, giving c, a, b.
				position = handler.StartsOrdering ? 0 : position;
				orderedHandlers.Insert(position++, handler);
			}

			IEnumerable<string> orderByClauses =
				orderedHandlers.Select(handler => handler.GetOrderByClause());

			string orderBy = string.Join(", ", orderByClauses.Distinct().ToArray());

			sb.Append("ORDER BY " + orderBy);
		}

		/// <summary>
		/// The select pass runs first, including its nested selects, then the join passes. The join
		/// passes remove prefixes that the select pass leaves, so this order matters.
		/// </summary>
		private string ReplaceAliases(string aliasedSQL)
		{
			string sql = aliasedSQL;

			if (selectHandler != null)
			{
				sql = selectHandler.ReplaceAliases(sql);
			}

			if (joinHandler != null)
			{
				sql = joinHandler.ReplaceAliases(sql);
			}

			if (crossJoinHandler != null)
			{
				sql = crossJoinHandler.ReplaceAliases(sql);
			}

			return sql;
		}

		/// <summary>
		/// Priority is the set operation, then Where, then the OrderBy on top, then the first
		/// generic argument of the last queued call, the one over the table. Null means nothing
		/// identifies the row type.
		/// </summary>
		private Type GetReturnType()
		{
			if (setOperationHandler != null)
			{
				return setOperationHandler.ReturnType;
			}

			if (whereHandler != null)
			{
				return whereHandler.ReturnType;
			}

			if (orderByHandlers.Count != 0)
			{
				return orderByHandlers.Peek().ReturnType;
			}

			if (queryableMethods.Count != 0)
			{
				return queryableMethods.Last().Method.GetGenericArguments()[0];
			}

			return null;
		}

		/// <summary>
		/// Used on join and cross join sides, whose select handler names the table; reads
		/// TableAttribute.Name.
		/// </summary>
		private string GetTableName()
		{
			return GetTableName(selectHandler.TableType);
		}

		private string GetSQLStatement()
		{
			return sb.ToString();
		}

		private int ParameterCount
		{
			get
			{
				if (whereHandler != null)
				{
					return whereHandler.ParameterCount;
				}

				if (selectHandler != null)
				{
					return selectHandler.ParameterCount;
				}

				if (parameterBaseIndex.HasValue)
				{
					return parameterBaseIndex.Value;
				}

				if (outerStatement != null)
				{
					return outerStatement.ParameterCount;
				}

				return 0;
			}
		}

		/// <summary>
		/// Tests whether a parameter type is a grouping, holds one as a generic argument, or was
		/// recorded before. As a side effect it records grouped element types that have no
		/// TableAttribute, so lambdas over those types are also kept out of the SQL.
		/// </summary>
		private bool FromIsOrContainsGrouping(Type type)
		{
			Type[] genericArguments = type.GetGenericArguments();

			bool isGrouping =
				type.Name == "IGrouping`2"
				|| genericArguments.Any(t => t.Name == "IGrouping`2")
				|| typesFromGroupBy.ContainsKey(GetTypeGuid(type));

			Type tableAttributeType = typeof(TableAttribute);

			IEnumerable<Type> groupedTypes =
				genericArguments
				.Where(t => t.Name == "IGrouping`2")
				.Select(grouping => grouping.GetGenericArguments()[1])
				.Where(element => element.GetCustomAttributes(tableAttributeType, false).Length == 0);

			foreach (Type groupedType in groupedTypes)
			{
				typesFromGroupBy[GetTypeGuid(groupedType)] = groupedType;
			}

			return isGrouping;
		}

		/// <summary>
		/// Follows the sources through Arguments[0] down to the table.
		/// </summary>
		private static bool IsOverSetOperation(Expression source)
		{
			// For example, in Union(a, b).Where(p).OrderBy(k) both OrderBy and Where find the
			// Union and are queued.
			for (MethodCallExpression m = source as MethodCallExpression; m != null; m = m.Arguments[0] as MethodCallExpression)
			{
				if (IsSetOperation(m))
				{
					return true;
				}
			}

			return false;
		}

		private static bool IsSetOperation(MethodCallExpression m)
		{
			switch (m.Method.Name)
			{
				case "Concat":
				case "Except":
				case "Intersect":
				case "Union":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Only these five names, and only on Queryable or Enumerable. The result decides
		/// subqueries, select list columns and binder reads.
		/// </summary>
		private static bool IsAggregateMethod(MethodCallExpression m)
		{
			if (m.Method.DeclaringType != typeof(Queryable) && m.Method.DeclaringType != typeof(Enumerable))
			{
				return false;
			}

			switch (m.Method.Name)
			{
				case "Count":
				case "Average":
				case "Max":
				case "Min":
				case "Sum":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Level 0 gives t0, and a join at level 0 puts its sides at t1 and t2.
		/// </summary>
		private static string GetTableAlias(int indentLevel)
		{
			return "t" + indentLevel.ToString();
		}

		/// <summary>
		/// Writes one tab per level. The level is also the builder's capacity, so callers pass
		/// levels of 0 or more.
		/// </summary>
		private static string GetIndentation(int indentLevel)
		{
			StringBuilder indentation = new StringBuilder(indentLevel);

			for (int i = 0; i < indentLevel; i++)
			{
				indentation.Append("\t");
			}

			return indentation.ToString();
		}

		/// <summary>
		/// What .NET Framework's Type.GUID gives a type without a GuidAttribute: a GUID hashed from
		/// the type's name, the generic definition's for a generic type. Mono's Type.GUID is empty
		/// for every such type, which would make all placeholders and cache keys equal.
		/// </summary>
		private static Guid GetTypeGuid(Type type)
		{
			// Generic arguments are dropped, so List<int> and List<string> share one GUID.
			Type namedType = type.IsGenericType ? type.GetGenericTypeDefinition() : type;

			using (MD5 md5 = MD5.Create())
			{
				// The 16-byte MD5 digest of the full name fills the Guid exactly.
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(namedType.FullName)));
			}
		}

		private static Expression StripQuotes(Expression e)
		{
			while (e.NodeType == ExpressionType.Quote)
			{
				e = ((UnaryExpression)e).Operand;
			}

			return e;
		}

		/// <summary>
		/// Selectors from the query are quoted lambdas. Those built by QueryableMethodsProvider sit
		/// in a ConstantExpression whose value is the lambda. Anything else fails the cast.
		/// </summary>
		private static LambdaExpression GetLambdaExpression(Expression expression)
		{
			LambdaExpression lambda = StripQuotes(expression) as LambdaExpression;

			if (lambda == null)
			{
				ConstantExpression constant = (ConstantExpression)expression;
				lambda = (LambdaExpression)constant.Value;
			}

			return lambda;
		}

		/// <summary>
		/// A type without TableAttribute gets an empty attribute array, and indexing it throws
		/// IndexOutOfRangeException.
		/// </summary>
		private static string GetTableName(Type tableType)
		{
			return ((TableAttribute)tableType.GetCustomAttributes(typeof(TableAttribute), false)[0]).Name;
		}

		/// <summary>
		/// Turns one Select into the select list and the FROM line. The columns the selector reads
		/// become the list; when it reads none, as with an identity select, every value-typed or
		/// string property of the return type is listed.
		/// </summary>
		private class SelectHandler
		{
			private readonly SqlExpressionParser outerStatement;
			private readonly int indentLevel;
			private readonly AggregateType aggregateType;

			private readonly Type returnType;
			public Type ReturnType { get { return returnType; } }

			private readonly Type tableType;
			public Type TableType { get { return tableType; } }

			private readonly LambdaExpressionHandler lambdaHandler;
			private readonly LambdaExpression selector;
			private readonly string selectorExpression;

			private readonly Stack<SelectHandler> nestedSelectHandlers =
				new Stack<SelectHandler>();

			private SelectHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				MethodCallExpression expression,
				AggregateType aggregateType)
			{
				this.outerStatement = outerStatement;
				this.indentLevel = indentLevel;
				this.aggregateType = aggregateType;

				selector = SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]);

				// For Func<TTable, TResult>, the second generic argument is the row type the
				// statement returns.
				returnType = selector.Type.GetGenericArguments()[1];
				tableType = selector.Parameters[0].Type;
				// The select list numbers its placeholders from the statement's current
				// ParameterCount.
				lambdaHandler = new LambdaExpressionHandler(indentLevel, selector, outerStatement.ParameterCount, outerStatement);
				// Kept with its aliases replaced, for use as the argument of an aggregate keyword.
				selectorExpression = lambdaHandler.GetExpressionAsString(true).ToString();
			}

			/// <summary>
			/// Builds source.Select(param =&gt; param) for the type, which lists all its
			/// value-typed columns.
			/// </summary>
			private SelectHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				Type returnType,
				AggregateType aggregateType)
				: this(
					outerStatement,
					indentLevel,
					QueryableMethodsProvider.GetSelectCall(returnType),
					aggregateType)
			{
			}

			public static SqlExpressionParser.SelectHandler GetSelectHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				MethodCallExpression expression,
				AggregateType aggregateType)
			{
				ParameterExpression parameter =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]).Parameters[0];

				// Groupings are not translated; null sends the Select to memory.
				if (outerStatement.FromIsOrContainsGrouping(parameter.Type))
				{
					return null;
				}

				return new SelectHandler(
					outerStatement,
					indentLevel,
					expression,
					aggregateType);
			}

			public static SelectHandler GetSelectHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				Type returnType,
				AggregateType aggregateType)
			{
				return new SelectHandler(
					outerStatement,
					indentLevel,
					returnType,
					aggregateType);
			}

			/// <summary>
			/// Produces SELECT followed by the keywords and fields, then a FROM line, each indented
			/// to this handler's level.
			/// </summary>
			public string GetSelectClause(bool emitTableAlias, Stack<MethodCallExpression> optimizableQueryableMethods)
			{
				string optimizedCalls = GetOptimizedCalls(optimizableQueryableMethods);

				StringBuilder sb = new StringBuilder();

				sb.Append(GetIndentation(indentLevel));
				sb.Append("SELECT " + optimizedCalls + " ");
				sb.Append(GetFields(GetTableAlias(indentLevel)));
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));
				sb.Append("FROM ");
				EmitAlias(emitTableAlias, sb);
				sb.Append(Environment.NewLine);

				return sb.ToString();
			}

			/// <summary>
			/// Walks every pushed call, so Distinct together with First emits both keywords; any
			/// other name adds nothing.
			/// </summary>
			private string GetOptimizedCalls(Stack<MethodCallExpression> optimizableQueryableMethods)
			{
				StringBuilder sb =
					new StringBuilder();

				foreach (MethodCallExpression optimizableQueryableMethod in optimizableQueryableMethods)
				{
					switch (optimizableQueryableMethod.Method.Name)
					{
						case "Distinct":
							sb.Append(" " + this.outerStatement.syntaxHelper.GetDistinctKeyword() + " ");
							break;
						case "First":
						case "FirstOrDefault":
							sb.Append(" " + this.outerStatement.syntaxHelper.GetFirstKeyword() + " ");
							break;
					}
				}

				return sb.ToString();
			}

			private void EmitAlias(bool emitTableAlias, StringBuilder sb)
			{
				if (emitTableAlias)
				{
					sb.Append(SqlExpressionParser.GetTableName(this.tableType));
					sb.Append(" AS " + GetTableAlias(this.indentLevel));
				}
			}

			/// <summary>
			/// Builds the select list or, for an aggregate statement, wraps the selector text in
			/// the helper's keyword. Count uses its keyword alone and ignores the selector.
			/// </summary>
			private string GetFields(string tableAlias)
			{
				string[] fields =
					lambdaHandler.GetAccessedFields();

				string fieldsString = null;

				if (fields.Length != 0)
				{
					fieldsString = GetFieldsFromSelector(fields);
				}
				else
				{
					fieldsString = GetFieldsFromReturnType(tableAlias);
				}

				string selector = ReplaceAliases(selectorExpression);

				switch (aggregateType)
				{
					case AggregateType.None:
						return fieldsString;
					case AggregateType.Average:
						return this.outerStatement.syntaxHelper.GetAverageKeyword() + "(" + selector + ")";
					case AggregateType.Count:
						return this.outerStatement.syntaxHelper.GetCountKeyword() + " ";
					case AggregateType.Max:
						return this.outerStatement.syntaxHelper.GetMaxKeyword() + "(" + selector + ")";
					case AggregateType.Min:
						return this.outerStatement.syntaxHelper.GetMinKeyword() + "(" + selector + ")";
					case AggregateType.Sum:
						return this.outerStatement.syntaxHelper.GetSumKeyword() + "(" + selector + ")";
					default:
						throw new InvalidOperationException();
				}
			}

			/// <summary>
			/// Lists value-typed and string properties sorted by name, e.g. "t0.City, t0.Id" for a
			/// type with City and Id. GetBindingLambda reads the same properties in the same order,
			/// so column i binds property i.
			/// </summary>
			private string GetFieldsFromReturnType(string tableAlias)
			{
				string separator = string.Empty;
				if (!string.IsNullOrEmpty(tableAlias))
				{
					separator = ".";
				}

				string fields = string.Join(", ", (returnType
						.GetProperties()
						.Where(
							property =>
								property.PropertyType.IsValueType
								|| property.PropertyType == typeof(string))
						.OrderBy(property => property.Name)
						.Select(property => tableAlias + separator + property.Name)).ToArray());

				return fields;
			}

			/// <summary>
			/// Columns come in first-seen order as placeholders and aggregate call texts.
			/// ReplaceAliases turns them into aliased columns and subqueries.
			/// </summary>
			private string GetFieldsFromSelector(string[] fields)
			{
				return ReplaceAliases(string.Join(", ", fields));
			}

			/// <summary>
			/// Nested selects replace first, then this lambda's aliases, and then both type GUIDs
			/// become this level's alias. For example, "&lt;GUID of Customer&gt;.Name" becomes
			/// "t0.Name" at level 0.
			/// </summary>
			public string ReplaceAliases(string expression)
			{
				string aliasedExpression = expression;

				foreach (SelectHandler nestedHandler in nestedSelectHandlers)
				{
					aliasedExpression = nestedHandler.ReplaceAliases(aliasedExpression);
				}
				StringBuilder sb =
					new StringBuilder(lambdaHandler.ReplaceAliases(aliasedExpression));

				sb.Replace(GetTypeGuid(tableType).ToString(), SqlExpressionParser.GetTableAlias(indentLevel));
				sb.Replace(GetTypeGuid(returnType).ToString(), SqlExpressionParser.GetTableAlias(indentLevel));

				return sb.ToString();
			}

			/// <summary>
			/// Uses the same level, and so the same alias, as the outer Select; only its aliases
			/// are used.
			/// </summary>
			public void AddNestedSelect(MethodCallExpression expression)
			{
				nestedSelectHandlers.Push(
					new SelectHandler(outerStatement, indentLevel, expression, AggregateType.None));
			}

			public LambdaExpression Selector { get { return this.selector; } }

			/// <summary>
			/// The number of placeholders used so far, which a Where handled after this Select
			/// continues from.
			/// </summary>
			public int ParameterCount { get { return this.lambdaHandler.ParameterCount; } }
		}

		/// <summary>
		/// Collects every translatable Where of a statement. Each predicate is reduced by its own
		/// LambdaExpressionHandler.
		/// </summary>
		private class WhereHandler
		{
			private readonly SqlExpressionParser outerStatement;

			private readonly Type returnType;
			public Type ReturnType { get { return returnType; } }

			private readonly int indentLevel;

			private readonly Stack<LambdaExpressionHandler> lambdaHandlers =
				new Stack<LambdaExpressionHandler>();

			private WhereHandler(SqlExpressionParser outerStatement, int indentLevel, MethodCallExpression expression, int parameterBaseIndex)
			{
				this.outerStatement = outerStatement;
				this.indentLevel = indentLevel;

				// The element type of the filtered source, which GetReturnType uses when there is
				// no Select.
				this.returnType = expression.Arguments[0].Type.GetGenericArguments()[0];

				LambdaExpression lambda =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]);

				this.lambdaHandlers.Push(
					new LambdaExpressionHandler(indentLevel, lambda, parameterBaseIndex, this.outerStatement));
			}

			public static SqlExpressionParser.WhereHandler GetWhereHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				MethodCallExpression expression,
				int parameterBaseIndex)
			{
				ParameterExpression parameter =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]).Parameters[0];

				if (outerStatement.FromIsOrContainsGrouping(parameter.Type))
				{
					return null;
				}

				return new WhereHandler(
					outerStatement,
					indentLevel,
					expression,
					parameterBaseIndex);
			}

			/// <summary>
			/// A merged predicate continues numbering from the last predicate added.
			/// </summary>
			public void AddCriteria(MethodCallExpression expression)
			{

				LambdaExpression lambda =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]);

				this.lambdaHandlers.Push(
					new LambdaExpressionHandler(
						indentLevel,
						lambda,
						this.lambdaHandlers.Peek().ParameterCount,
						this.outerStatement));
			}

			public string GetWhereClause()
			{
				string criteria = string.Join(" AND ", lambdaHandlers.Select(
					handler => handler.GetExpressionAsString(false).ToString()).ToArray());

				return GetIndentation(this.indentLevel) + "WHERE " + criteria + Environment.NewLine;
			}

			/// <summary>
			/// The total after all predicates, which the select handler built later by
			/// InitSelectHandler continues from.
			/// </summary>
			public int ParameterCount { get { return this.lambdaHandlers.Peek().ParameterCount; } }
		}

		/// <summary>
		/// Translates an inner Join. Each side becomes a sub-statement only to give its table and
		/// row type. The key selectors form the ON condition, and the result selector is rewritten
		/// over KeyValuePair&lt;left, right&gt;.
		/// </summary>
		private class JoinHandler
		{
			private readonly SqlExpressionParser outerStatement;
			private readonly SqlExpressionParser leftStatement;
			private readonly SqlExpressionParser rightStatement;

			private readonly LambdaExpression selector;
			public LambdaExpression Selector { get { return this.selector; } }

			private readonly LambdaExpression resultSelector;
			public LambdaExpression ResultSelector { get { return this.resultSelector; } }

			private readonly LambdaExpressionHandler leftKeySelector;
			private readonly LambdaExpressionHandler rightKeySelector;

			private readonly Type leftReturnType;
			private readonly Type rightReturnType;

			private readonly int indentLevel;

			private JoinHandler(SqlExpressionParser outerStatement, int indentLevel, MethodCallExpression expression)
			{
				this.outerStatement = outerStatement;
				this.indentLevel = indentLevel;

				this.resultSelector =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[4]);
				this.selector =
					new MakeSelector(this.resultSelector).Selector;

				// The sides sit one level deeper, and the join clause aliases their tables
				// t(level+1) and t(level+2).
				this.leftStatement =
					new SqlExpressionParser(indentLevel + 1, outerStatement, outerStatement.syntaxHelper);
				leftStatement.Translate(GetLeftSourceExpression(expression));

				this.rightStatement =
					new SqlExpressionParser(indentLevel + 1, outerStatement, outerStatement.syntaxHelper);
				rightStatement.Translate(GetRightSourceExpression(expression));

				this.leftKeySelector = new LambdaExpressionHandler(
					indentLevel,
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[2]),
					this.outerStatement);

				this.rightKeySelector = new LambdaExpressionHandler(
					indentLevel,
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[3]),
					this.outerStatement);

				// Each side's Translate ran EmitSelectStatement, which set its select handler.
				this.leftReturnType = leftStatement.selectHandler.ReturnType;
				this.rightReturnType = rightStatement.selectHandler.ReturnType;

				// The inner sequence is visited on the enclosing statement, so calls composed on
				// it, such as a Where, become that statement's own clauses.
				this.outerStatement.Visit(
					expression.Arguments[1]);
			}

			/// <summary>
			/// A call is translated as it stands; a table constant becomes an identity Select over
			/// a parameter of its element type.
			/// </summary>
			private static Expression GetLeftSourceExpression(MethodCallExpression expression)
			{
				switch (expression.Arguments[0].NodeType)
				{
					case ExpressionType.Call:
						return expression.Arguments[0];
					case ExpressionType.Constant:
						return GetSourceExpression(expression.Arguments[0]);
					default:
						throw new ArgumentException(
							"Node type not supported " +
							expression.Arguments[0].NodeType);
				}
			}

			private static MethodCallExpression GetRightSourceExpression(MethodCallExpression expression)
			{
				return GetSourceExpression(expression.Arguments[1]);
			}

			private static MethodCallExpression GetSourceExpression(Expression source)
			{
				return QueryableMethodsProvider.GetSelectCall(source.Type.GetGenericArguments()[0]);
			}

			public static JoinHandler GetJoinHandler(SqlExpressionParser statement, int indentLevel, MethodCallExpression expression)
			{
				return new JoinHandler(statement, indentLevel, expression);
			}

			/// <summary>
			/// At level 0 this writes the left table AS t1, the helper's inner join keyword, the
			/// right table AS t2, and then ON with the two keys, each line indented to the level.
			/// </summary>
			public string GetJoinClause()
			{
				StringBuilder sb = new StringBuilder();

				sb.Append(GetIndentation(indentLevel));
				sb.Append(leftStatement.GetTableName() +
					" AS " + GetTableAlias(indentLevel + 1));
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));
				sb.Append(" " + this.outerStatement.syntaxHelper.GetInnerJoinKeyword() + " ");
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));
				sb.Append(rightStatement.GetTableName() +
					" AS " + GetTableAlias(indentLevel + 2));
				sb.Append(Environment.NewLine);


				sb.Append(GetIndentation(indentLevel));
				sb.Append(" ON ");
				sb.Append(GetJoinExpression(leftKeySelector, leftReturnType, GetTableAlias(indentLevel + 1)) +
					" = " + GetJoinExpression(rightKeySelector, rightReturnType, GetTableAlias(indentLevel + 2)));
				sb.Append(Environment.NewLine);

				return sb.ToString();
			}

			/// <summary>
			/// A key such as "&lt;GUID of Order&gt;.CustomerID" becomes "t2.CustomerID" for the
			/// right side at level 0.
			/// </summary>
			private static StringBuilder GetJoinExpression(LambdaExpressionHandler handler, Type type, string tableAlias)
			{
				return handler.GetExpressionAsString(false).Replace(GetTypeGuid(type).ToString(), tableAlias);
			}

			/// <summary>
			/// Pair members are written as "&lt;pair GUID&gt;.&lt;left GUID&gt;.Name". The select
			/// pass turns the pair GUID into t0, and this pass turns the left GUID into t1 and
			/// strips "t0.", leaving "t1.Name".
			/// </summary>
			public string ReplaceAliases(string expression)
			{
				StringBuilder sb =
					new StringBuilder(expression);
				sb.Replace(GetTypeGuid(leftReturnType).ToString(), SqlExpressionParser.GetTableAlias(indentLevel + 1));
				sb.Replace(GetTypeGuid(rightReturnType).ToString(), SqlExpressionParser.GetTableAlias(indentLevel + 2));
				sb.Replace(GetTypeGuid(this.selector.Body.Type).ToString() + ".", string.Empty);
				sb.Replace(GetTableAlias(indentLevel) + ".", string.Empty);

				return sb.ToString();
			}
		}

		/// <summary>
		/// Translates a two-source SelectMany as a cross join. The sides give the tables, and the
		/// collection selector's body is visited on the enclosing statement. No ON line is written,
		/// so rows are filtered only by the statement's WHERE.
		/// </summary>
		private class CrossJoinHandler
		{
			private readonly SqlExpressionParser outerStatement;
			private readonly SqlExpressionParser leftStatement;
			private readonly SqlExpressionParser rightStatement;

			private readonly LambdaExpression selector;
			public LambdaExpression Selector { get { return this.selector; } }

			private readonly Type leftReturnType;
			private readonly Type rightReturnType;

			private readonly int indentLevel;

			private CrossJoinHandler(SqlExpressionParser outerStatement, int indentLevel, MethodCallExpression expression)
			{
				this.outerStatement = outerStatement;
				this.indentLevel = indentLevel;

				// The result selector is the last argument, and MakeSelector rewrites it over
				// KeyValuePair<first, second>.
				this.selector =
					new MakeSelector(
						SqlExpressionParser.GetLambdaExpression(expression.Arguments.Last())).Selector;

				this.leftStatement =
					new SqlExpressionParser(indentLevel + 1, outerStatement, outerStatement.syntaxHelper);
				leftStatement.Translate(GetLeftSourceExpression(expression));

				this.rightStatement =
					new SqlExpressionParser(indentLevel + 1, outerStatement, outerStatement.syntaxHelper);
				rightStatement.Translate(GetRightSourceExpression(expression));

				this.leftReturnType = leftStatement.selectHandler.ReturnType;
				this.rightReturnType = rightStatement.selectHandler.ReturnType;
				Expression collectionSelector =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]).Body;

				// The body of the collection selector is visited here, so a Where on the second
				// sequence becomes this statement's WHERE.
				this.outerStatement.Visit(collectionSelector);
			}

			private static Expression GetLeftSourceExpression(MethodCallExpression expression)
			{
				switch (expression.Arguments[0].NodeType)
				{
					case ExpressionType.Call:
						return expression.Arguments[0];
					case ExpressionType.Constant:
						return GetSourceExpression(expression.Arguments[0].Type.GetGenericArguments()[0]);
					default:
						throw new ArgumentException(
							"Node type not supported " +
							expression.Arguments[0].NodeType);
				}
			}

			/// <summary>
			/// The right table's type is taken from the result selector's second parameter.
			/// </summary>
			private static MethodCallExpression GetRightSourceExpression(MethodCallExpression expression)
			{
				ParameterExpression rightParameter =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[2]).Parameters[1];

				return GetSourceExpression(rightParameter.Type);
			}

			private static MethodCallExpression GetSourceExpression(Type sourceType)
			{
				return QueryableMethodsProvider.GetSelectCall(sourceType);
			}

			public static CrossJoinHandler GetCrossJoinHandler(SqlExpressionParser outerStatement, int indentLevel, MethodCallExpression expression)
			{
				return new CrossJoinHandler(outerStatement, indentLevel, expression);
			}

			public string GetCrossJoinClause()
			{
				StringBuilder sb = new StringBuilder();

				sb.Append(GetIndentation(indentLevel));
				sb.Append(leftStatement.GetTableName() +
					" AS " + GetTableAlias(indentLevel + 1));
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));
				sb.Append(" " + this.outerStatement.syntaxHelper.GetCrossJoinKeyword() + " ");
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));
				sb.Append(rightStatement.GetTableName() +
					" AS " + GetTableAlias(indentLevel + 2));
				sb.Append(Environment.NewLine);

				return sb.ToString();
			}

			/// <summary>
			/// Handles prefixes as JoinHandler.ReplaceAliases does: the side GUIDs become
			/// t(level+1) and t(level+2), then the projection prefix and the "t(level)." prefix are
			/// removed.
			/// </summary>
			public string ReplaceAliases(string expression)
			{
				StringBuilder sb =
					new StringBuilder(expression);
				sb.Replace(GetTypeGuid(leftReturnType).ToString(), SqlExpressionParser.GetTableAlias(indentLevel + 1));
				sb.Replace(GetTypeGuid(rightReturnType).ToString(), SqlExpressionParser.GetTableAlias(indentLevel + 2));
				sb.Replace(GetTypeGuid(this.selector.Body.Type).ToString() + ".", string.Empty);
				sb.Replace(GetTableAlias(indentLevel) + ".", string.Empty);

				return sb.ToString();
			}
		}

		/// <summary>
		/// Writes one ordering key. OrderBy and OrderByDescending start a new ordering, which
		/// EmitOrderBy moves ahead of the orderings written before it.
		/// </summary>
		private class OrderByHandler
		{
			private readonly SqlExpressionParser outerStatement;

			/// <summary>
			/// Empty for ascending and "Desc" for the descending forms; it is appended after the
			/// key with a space.
			/// </summary>
			private readonly string orderByDirection = string.Empty;

			private readonly Type returnType;
			public Type ReturnType { get { return this.returnType; } }

			private readonly LambdaExpressionHandler lambdaHandler;

			private readonly bool startsOrdering;
			public bool StartsOrdering { get { return this.startsOrdering; } }

			private OrderByHandler(SqlExpressionParser outerStatement, int indentLevel, MethodCallExpression expression)
			{
				this.outerStatement = outerStatement;
				this.startsOrdering = expression.Method.Name.StartsWith("OrderBy");

				if (expression.Method.Name == "OrderByDescending" || expression.Method.Name == "ThenByDescending")
				{
					orderByDirection = "Desc";
				}

				// The source's element type; GetReturnType peeks the top handler's when there is
				// no Where.
				this.returnType =
					expression.Arguments[0].Type.GetGenericArguments()[0];

				LambdaExpression lambdaExpression =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]);

				this.lambdaHandler =
					new LambdaExpressionHandler(indentLevel, lambdaExpression, this.outerStatement);
			}

			public static OrderByHandler GetOrderByHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				MethodCallExpression expression)
			{
				ParameterExpression parameter =
					SqlExpressionParser.GetLambdaExpression(expression.Arguments[1]).Parameters[0];

				if (outerStatement.FromIsOrContainsGrouping(parameter.Type))
				{
					return null;
				}

				return new OrderByHandler(outerStatement, indentLevel, expression);
			}

			/// <summary>
			/// For example, OrderByDescending(x =&gt; x.Name) gives "&lt;GUID&gt;.Name Desc", which
			/// becomes "t0.Name Desc" after replacement.
			/// </summary>
			public string GetOrderByClause()
			{
				return this.lambdaHandler.GetExpressionAsString(false) + " " + orderByDirection;
			}
		}

		/// <summary>
		/// Translates a two-argument set operation. The statement that holds it emits nothing but
		/// this handler's text.
		/// </summary>
		private class SetOperationHandler
		{
			private readonly SqlExpressionParser outerStatement;
			private readonly SqlExpressionParser leftStatement;
			private readonly SqlExpressionParser rightStatement;

			private readonly Type returnType;
			public Type ReturnType { get { return this.returnType; } }

			private readonly int indentLevel;

			private readonly string operation;

			private SetOperationHandler(SqlExpressionParser outerStatement, int indentLevel, MethodCallExpression expression)
			{
				this.outerStatement = outerStatement;
				this.indentLevel = indentLevel;

				// Each operand becomes a complete sub-statement one level deeper.
				// GetSetOperationClause joins their text around the syntax helper's keyword.
				// Executor collects the left operand's values before the right's and names them
				// from the end, so the right operand is numbered first and the left continues.
				this.rightStatement =
					new SqlExpressionParser(indentLevel + 1, outerStatement, outerStatement.syntaxHelper);
				rightStatement.Translate(GetSourceExpression(expression, 1));

				this.leftStatement =
					new SqlExpressionParser(indentLevel + 1, rightStatement, outerStatement.syntaxHelper);
				leftStatement.Translate(GetSourceExpression(expression, 0));

				this.operation = expression.Method.Name;
				this.returnType = expression.Arguments[0].Type.GetGenericArguments()[0];

				// Visiting both operands on the enclosing statement lets it take an operand's
				// Select as the selector Execute binds rows with.
				this.outerStatement.Visit(expression.Arguments[0]);
				this.outerStatement.Visit(expression.Arguments[1]);
			}

			/// <summary>
			/// A call operand is used as it stands; a table constant becomes an identity Select
			/// over its element type.
			/// </summary>
			private static Expression GetSourceExpression(MethodCallExpression expression, int source)
			{
				switch (expression.Arguments[source].NodeType)
				{
					case ExpressionType.Call:
						return expression.Arguments[source];
					case ExpressionType.Constant:
						return GetSourceExpression(expression.Arguments[source].Type, source);
					default:
						throw new ArgumentException(
							"Node type not supported " +
							expression.Arguments[source].NodeType);
				}
			}

			private static MethodCallExpression GetSourceExpression(Type sourceType, int source)
			{
				return QueryableMethodsProvider.GetSelectCall(sourceType.GetGenericArguments()[0]);
			}

			public static SetOperationHandler GetSetOperationHandler(
				SqlExpressionParser outerStatement,
				int indentLevel,
				MethodCallExpression expression)
			{
				return new SetOperationHandler(outerStatement, indentLevel, expression);
			}

			public string GetSetOperationClause()
			{
				StringBuilder sb = new StringBuilder();

				sb.Append(GetIndentation(indentLevel));
				sb.Append(leftStatement.GetSQLStatement());
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));

				sb.Append(this.outerStatement.syntaxHelper.GetSetOperationKeyword(operation));
				sb.Append(Environment.NewLine);

				sb.Append(GetIndentation(indentLevel));
				sb.Append(rightStatement.GetSQLStatement());
				sb.Append(Environment.NewLine);

				return sb.ToString();
			}
		}

		private class LambdaExpressionHandler : ExpressionVisitor
		{
			/// <summary>
			/// Maps placeholder text or call text to SQL: member aliases from GetNew and
			/// parenthesized subqueries from AddAlias.
			/// </summary>
			private readonly Dictionary<string, string> aliases =
				new Dictionary<string, string>();
			/// <summary>
			/// The columns a select list needs: value-typed or string members rooted at the
			/// parameter, and aggregate calls over it, listed by their text.
			/// </summary>
			private readonly List<string> accessedColumns =
				new List<string>();
			/// <summary>
			/// Holds the nodes in post-order and, later, partial SQL. Each reduction pops its
			/// operands and pushes one BoxedConstant.
			/// </summary>
			private readonly Stack<Expression> terms =
				new Stack<Expression>();
			private readonly StringBuilder sb =
				new StringBuilder();
			/// <summary>
			/// GetConversion reduces an operand and then pushes the original node back to be
			/// reduced again. This map gives a constant met the second time its first placeholder,
			/// without taking a new number.
			/// </summary>
			private readonly Dictionary<ConstantExpression, ConstantExpression> visitedConstants =
				new Dictionary<ConstantExpression, ConstantExpression>();

			private readonly SqlExpressionParser outerStatement;

			private readonly LambdaExpression lambdaExpression;
			private readonly Guid lambdaExpressionId;

			private readonly int indentLevel;

			/// <summary>
			/// The next placeholder number. It starts at the given base, and after construction it
			/// is the count the next handler continues from.
			/// </summary>
			private int parameterCount;
			public int ParameterCount { get { return this.parameterCount; } }

			public LambdaExpressionHandler(int indentLevel, LambdaExpression lambdaExpression, SqlExpressionParser outerStatement)
				: this(indentLevel, lambdaExpression, 0, outerStatement)
			{
			}

			public LambdaExpressionHandler(int indentLevel, LambdaExpression lambdaExpression, int parameterBaseIndex, SqlExpressionParser outerStatement)
			{
				this.indentLevel = indentLevel;

				// Normalizing first turns Nullable, DateTime and string members into marker calls
				// that GetMethodCall recognizes.
				this.lambdaExpression = new Normalizer().Normalize(lambdaExpression) as LambdaExpression;

				// The prefix of the member aliases that GetNew records for this lambda's
				// projection type.
				this.lambdaExpressionId = GetTypeGuid(this.lambdaExpression.Body.Type);

				this.parameterCount = parameterBaseIndex;
				this.outerStatement = outerStatement;

				Visit(this.lambdaExpression);

				// Evaluating at construction fixes the text, the aliases and ParameterCount before
				// the owning handler reads them.
				GetExpressionAsString(false);
			}

			/// <summary>
			/// The object and arguments are pushed before the call, so reduction finds them beneath
			/// it.
			/// </summary>
			protected override Expression VisitMethodCall(MethodCallExpression m)
			{
				Visit(m.Object);
				VisitExpressionList(m.Arguments);

				terms.Push(m);

				// An aggregate over the parameter, such as c.Orders.Count(), is listed by its
				// text, and AddAlias later maps that text to its subquery.
				if (IsAggregateMethod(m) && GetSourceType(m) == lambdaExpression.Parameters[0].Type)
				{
					accessedColumns.Add(m.ToString());
				}

				return m;
			}

			protected override Expression VisitUnary(UnaryExpression u)
			{
				// Quotes are unwrapped, so a quoted lambda argument is visited as the lambda
				// itself.
				if (u.NodeType == ExpressionType.Quote)
				{
					return Visit(StripQuotes(u));
				}

				Visit(u.Operand);

				terms.Push(u);

				return u;
			}

			protected override Expression VisitBinary(BinaryExpression b)
			{
				Visit(b.Left);
				Visit(b.Right);

				terms.Push(b);

				return b;
			}

			protected override Expression VisitConstant(ConstantExpression c)
			{
				terms.Push(c);

				return c;
			}

			protected override Expression VisitParameter(ParameterExpression p)
			{
				terms.Push(p);

				return p;
			}

			/// <summary>
			/// The member's own expression is not visited; the whole chain is one term, named by
			/// GetHashedName.
			/// </summary>
			protected override Expression VisitMemberAccess(MemberExpression m)
			{
				if (GetSourceType(m) == lambdaExpression.Parameters[0].Type)
				{
					// ignore intermediary expressions of a column selection, but include the whole string
					if (m.Type.IsValueType || m.Type == typeof(string))
					{
						accessedColumns.Add(GetHashedName(m));
					}
				}

				terms.Push(m);

				return m;
			}

			/// <summary>
			/// Arguments are pushed before the new node, and GetNew reduces them after popping it.
			/// </summary>
			protected override NewExpression VisitNew(NewExpression newExpression)
			{
				foreach (Expression arg in newExpression.Arguments)
				{
					Visit(arg);
				}

				terms.Push(newExpression);

				return newExpression;
			}

			/// <summary>
			/// These node kinds have no SQL form here; any of them in a lambda stops translation
			/// with InvalidOperationException.
			/// </summary>
			protected override Expression VisitConditional(ConditionalExpression c)
			{
				throw new InvalidOperationException();
			}

			protected override ElementInit VisitElementInitializer(ElementInit initializer)
			{
				throw new InvalidOperationException();
			}

			protected override Expression VisitTypeIs(TypeBinaryExpression b)
			{
				throw new InvalidOperationException();
			}

			protected override MemberMemberBinding VisitMemberMemberBinding(MemberMemberBinding binding)
			{
				throw new InvalidOperationException();
			}

			protected override MemberListBinding VisitMemberListBinding(MemberListBinding binding)
			{
				throw new InvalidOperationException();
			}

			protected override IEnumerable<MemberBinding> VisitBindingList(ReadOnlyCollection<MemberBinding> original)
			{
				throw new InvalidOperationException();
			}

			protected override IEnumerable<ElementInit> VisitElementInitializerList(ReadOnlyCollection<ElementInit> original)
			{
				throw new InvalidOperationException();
			}

			protected override Expression VisitMemberInit(MemberInitExpression init)
			{
				throw new InvalidOperationException();
			}

			protected override Expression VisitListInit(ListInitExpression init)
			{
				throw new InvalidOperationException();
			}

			protected override Expression VisitNewArray(NewArrayExpression na)
			{
				throw new InvalidOperationException();
			}

			protected override Expression VisitInvocation(InvocationExpression iv)
			{
				throw new InvalidOperationException();
			}

			/// <summary>
			/// Reduces once, and later calls reuse the text. With replaceAliases, the recorded
			/// aliases are applied to a copy, and the stored text stays as it was.
			/// </summary>
			public StringBuilder GetExpressionAsString(bool replaceAliases)
			{
				EvaluateTerms();

				string aliasedExpression = sb.ToString();

				return new StringBuilder(ReplaceAliases(aliasedExpression, replaceAliases));
			}

			/// <summary>
			/// The final constant is the whole lambda's SQL. A value left on top above other terms
			/// is taken off, and the terms beneath it are reduced next.
			/// </summary>
			private void EvaluateTerms()
			{
				if (sb.Length > 0)
				{
					return;
				}

				while (terms.Count > 0)
				{
					GetExpression();

					if (terms.Count == 1 && terms.Peek().NodeType == ExpressionType.Constant)
					{
						break;
					}
					else if (terms.Count > 1 && terms.Peek().NodeType == ExpressionType.Constant)
					{
						GetOperandValue();
					}
				}

				sb.Append((terms.Pop() as ConstantExpression).Value.ToString());
			}

			/// <summary>
			/// Pops one node and pushes its SQL; each case first reduces its own operands through
			/// GetOperandValue.
			/// </summary>
			private void GetExpression()
			{
				Expression term =
					StripQuotes(terms.Pop());

				switch (term.NodeType)
				{
					case ExpressionType.And:
					case ExpressionType.AndAlso:
						GetBinaryOperation(" AND ");
						return;

					case ExpressionType.Or:
					case ExpressionType.OrElse:
						GetBinaryOperation(" OR ");
						return;

					case ExpressionType.Equal:
						GetBinaryOperation(ComparesWithNull(term) ? " IS " : " = ");
						return;

					case ExpressionType.NotEqual:
						GetBinaryOperation(ComparesWithNull(term) ? " IS NOT " : " <> ");
						return;

					case ExpressionType.LessThan:
						GetBinaryOperation(" < ");
						return;

					case ExpressionType.LessThanOrEqual:
						GetBinaryOperation(" <= ");
						return;

					case ExpressionType.GreaterThan:
						GetBinaryOperation(" > ");
						return;

					case ExpressionType.GreaterThanOrEqual:
						GetBinaryOperation(" >= ");
						return;

					case ExpressionType.ExclusiveOr:
						GetXOR();
						return;

					case ExpressionType.Add:
						GetBinaryOperation(" + ");
						return;

					case ExpressionType.Subtract:
						GetBinaryOperation(" - ");
						return;

					case ExpressionType.Multiply:
						GetBinaryOperation(" * ");
						return;

					case ExpressionType.Divide:
						GetBinaryOperation(" / ");
						return;

					case ExpressionType.Modulo:
						GetBinaryOperation(" % ");
						return;

					case ExpressionType.Not:
						GetUnaryExpression(" NOT ");
						return;

					case ExpressionType.Coalesce:
						GetCoalesce();
						return;

					case ExpressionType.Convert:
						GetConversion(term as UnaryExpression);
						return;

					case ExpressionType.Lambda:
						GetLambda(term as LambdaExpression);
						return;

					case ExpressionType.New:
						GetNew(term as NewExpression);
						return;

					case ExpressionType.MemberAccess:
						GetMemberAccess(term as MemberExpression);
						return;

					case ExpressionType.Parameter:
						GetParameterValue(term as ParameterExpression);
						return;

					case ExpressionType.Constant:
						GetConstantValue(term as ConstantExpression);
						return;

					case ExpressionType.Call:
						GetMethodCall(term as MethodCallExpression);
						return;

					default:
						throw new NotSupportedException(
							string.Format("The operator '{0}' is not supported", term.NodeType));
				}
			}

			/// <summary>
			/// = NULL is never true in SQL, so a comparison with a null constant becomes IS NULL or
			/// IS NOT NULL.
			/// </summary>
			private static bool ComparesWithNull(Expression term)
			{
				BinaryExpression comparison = (BinaryExpression)term;

				return new[] { comparison.Left, comparison.Right }.Any(
					operand => operand.NodeType == ExpressionType.Constant && ((ConstantExpression)operand).Value == null);
			}

			/// <summary>
			/// For !x.Active this gives " NOT  (&lt;GUID&gt;.Active)".
			/// </summary>
			private void GetUnaryExpression(string op)
			{
				string operand = GetUnaryOperand();
				terms.Push(
					Expression.Constant(
						new BoxedConstant(op + " (" + operand + ")")));
			}

			/// <summary>
			/// a ?? b becomes the helper's null-replacement keyword applied to a and b.
			/// </summary>
			private void GetCoalesce()
			{
				string leftOperand;
				string rightOperand;

				GetBinaryOperands(out leftOperand, out rightOperand);

				terms.Push(
					Expression.Constant(
						new BoxedConstant(outerStatement.syntaxHelper.GetIsNullKeyword() + "(" + leftOperand + ", " + rightOperand + ")")));
			}

			private void GetBinaryOperation(string op)
			{
				string leftOperand;
				string rightOperand;

				GetBinaryOperands(out leftOperand, out rightOperand);

				terms.Push(
					Expression.Constant(
						new BoxedConstant("(" + leftOperand + op + rightOperand + ")")));
			}

			/// <summary>
			/// Implementation of the xor operator as (a OR b) AND NOT (a AND b).
			/// </summary>
			private void GetXOR()
			{
				string leftOperand;
				string rightOperand;

				GetBinaryOperands(out leftOperand, out rightOperand);

				string xor = "((" + leftOperand + " OR " + rightOperand + ") AND NOT (" + leftOperand + " AND " + rightOperand + "))";

				terms.Push(
					Expression.Constant(
						new BoxedConstant(xor)));
			}

			/// <summary>
			/// A nested lambda, such as an Any predicate, is kept only as its expression text; a
			/// void-bodied one leaves nothing.
			/// </summary>
			private void GetLambda(LambdaExpression lambda)
			{
				if (lambda.Body.Type != typeof(void))
				{
					terms.Push(
						Expression.Constant(
							new BoxedConstant(lambda.ToString())));
				}
			}

			/// <summary>
			/// Conversions to these types are dropped from the SQL: the operand is reduced, then
			/// its original node is pushed back to be reduced again as the result. Types are
			/// matched by name, so any Nullable counts; any other target throws
			/// NotSupportedException.
			/// </summary>
			private void GetConversion(UnaryExpression op)
			{
				switch (op.Type.Name)
				{
					case "Boolean":
					case "Char":
					case "Enum":
					case "Guid":
					case "String":
					case "DateTime":
					case "Decimal":
					case "Int16":
					case "Int32":
					case "Int64":
					case "IntPtr":
					case "UInt16":
					case "UInt32":
					case "UInt64":
					case "UIntPtr":
					case "Byte":
					case "SByte":
					case "Double":
					case "Single":
					case "Nullable`1":
						GetUnaryOperand();
						terms.Push(op.Operand);
						break;
					default:
						throw new NotSupportedException(string.Format("The conversion to '{0}' is not supported", op.Type.Name));
				}
			}

			private void GetConstantValue(ConstantExpression c)
			{
				// Null is written as it stands and binds no value.
				if (c.Value == null)
				{
					terms.Push(Expression.Constant(new BoxedConstant("NULL")));
					return;
				}

				if (Type.GetTypeCode(c.Value.GetType()) == TypeCode.Object)
				{
					// A table object among the constants is written as its table name.
					if (c.Value.GetType().Name.StartsWith("Query`1"))
					{
						terms.Push(
							Expression.Constant(
								new BoxedConstant(GetTableName(c.Value.GetType().GetGenericArguments()[0]))));
						return;
					}
					else if (c.Value.GetType() == typeof(BoxedConstant))
					{
						terms.Push(
							Expression.Constant(((BoxedConstant)c.Value).Expression));
						return;
					}
				}

				if (visitedConstants.ContainsKey(c))
				{
					terms.Push(visitedConstants[c]);
				}
				else
				{
					ConstantExpression constant = Expression.Constant(
							new BoxedConstant("@p" + parameterCount.ToString()));

					visitedConstants[c] = constant;
					terms.Push(constant);
					parameterCount++;
				}
			}

			private void GetParameterValue(ParameterExpression p)
			{
				terms.Push(Expression.Constant(p.Name));
			}

			/// <summary>
			/// A static member has no source expression and reduces to empty text.
			/// </summary>
			private void GetMemberAccess(MemberExpression m)
			{
				if (m.Expression != null)
				{
					terms.Push(
						Expression.Constant(
							new BoxedConstant(
								GetHashedName(m))));
				}
				else
				{
					terms.Push(
						Expression.Constant(
						new BoxedConstant(string.Empty)));
				}
			}

			/// <summary>
			/// Calls on string go to the helper's string functions, and Normalizer markers go to
			/// the matching helpers. Methods first declared on object, such as ToString, reduce to
			/// their name in capitals. Any other method throws ArgumentException.
			/// </summary>
			private void GetMethodCall(MethodCallExpression m)
			{
				if (m.Method.DeclaringType == typeof(Queryable) || m.Method.DeclaringType == typeof(Enumerable))
				{
					GetQueryableMethodCall(m);
				}
				else if (m.Method.DeclaringType == typeof(string))
				{
					GetStringMethodCall(m);
				}
				else if (m.Method.DeclaringType == typeof(Normalizer))
				{
					switch (m.Method.Name)
					{
						case "IsNotNull":
							GetIsNotNullCall(m);
							break;
						case "GetDateValue":
							GetDateValueCall(m);
							break;
						case "GetStringLength":
							GetStringLengthCall(m);
							break;
					}
				}
				else if (m.Method.GetBaseDefinition().DeclaringType == typeof(object))
				{
					if (m.Object != null)
					{
						GetUnaryOperand();
					}

					for (int i = 0; i < m.Arguments.Count; i++)
					{
						GetUnaryOperand();
					}

					terms.Push(
						Expression.Constant(
							new BoxedConstant(m.Method.Name.ToUpper())));
				}
				else
				{
					throw new ArgumentException();
				}
			}

			private void GetQueryableMethodCall(MethodCallExpression m)
			{
				// Saved so the subquery can renumber from here, because the loop below reduces the
				// argument terms, which may take placeholders.
				int parameterBaseIndex = parameterCount;

				for (int i = 0; i < m.Arguments.Count; i++)
				{
					GetUnaryOperand();
				}

				Type sourceType =
					GetSourceType(m);

				// A call whose source is not the lambda's parameter type reduces to the method
				// name only.
				if (sourceType != lambdaExpression.Parameters[0].Type)
				{
					terms.Push(
						Expression.Constant(
						new BoxedConstant(m.Method.Name)));
					return;
				}

				// The subquery numbers the values of its arguments itself.
				parameterCount = parameterBaseIndex;

				if (IsAggregateMethod(m))
				{
					terms.Push(
						Expression.Constant(
							new BoxedConstant(
								GetAggregate(
									m))));
					return;
				}

				switch (m.Method.Name)
				{
					case "Any":
						GetAnyCall(m);
						break;
					case "All":
						GetAllCall(m);
						break;
					default:
						GetQueryableCall(m);
						break;
				}
			}

			private void GetStringMethodCall(MethodCallExpression m)
			{
				List<string> operands =
					new List<string>();

				foreach (Expression argument in m.Arguments)
				{
					operands.Add(GetOperandValue());
				}

				if (m.Object != null)
				{
					operands.Add(GetOperandValue());
				}

				operands.Reverse();

				terms.Push(
					Expression.Constant(
						new BoxedConstant(
							this.outerStatement.syntaxHelper.GetStringMethod(m.Method, operands))));
			}

			/// <summary>
			/// The HasValue marker; its operand is the nullable member.
			/// </summary>
			private void GetIsNotNullCall(MethodCallExpression m)
			{
				string operand =
					GetOperandValue();

				terms.Push(
					Expression.Constant(
						new BoxedConstant(operand + " IS NOT NULL ")));
			}

			private void GetDateValueCall(MethodCallExpression m)
			{
				// The date part name is read from the call below and binds no value.
				terms.Pop();

				// The operand's text is discarded, and the column name is rebuilt from the call's
				// first argument.
				GetOperandValue();

				MemberExpression member =
					StripQuotes(m.Arguments[0]) as MemberExpression;

				string datePart =
					(string)(m.Arguments[1] as ConstantExpression).Value;

				string memberName =
					GetHashedName(member);

				terms.Push(
					Expression.Constant(
						new BoxedConstant(
							this.outerStatement.syntaxHelper.GetDateTimeProperty(memberName, datePart))));
			}

			private void GetStringLengthCall(MethodCallExpression m)
			{
				// As with dates, the reduced operand is discarded and the column text is rebuilt
				// from the argument.
				GetOperandValue();

				MemberExpression member =
					StripQuotes(m.Arguments[0]) as MemberExpression;

				string memberName =
					GetHashedName(member);

				terms.Push(
					Expression.Constant(
						new BoxedConstant(
							this.outerStatement.syntaxHelper.GetLengthProperty(memberName))));
			}

			/// <summary>
			/// A non-aggregate query over a related collection becomes a subquery. Its own
			/// statement is given a Where that matches the foreign key to the outer row's primary
			/// key and continues this lambda's numbering; its final count becomes this lambda's.
			/// </summary>
			private void GetQueryableCall(MethodCallExpression m)
			{
				SqlExpressionParser sqlParser =
					new SqlExpressionParser(indentLevel, outerStatement, AggregateType.None, this.outerStatement.syntaxHelper, parameterCount);

				BinaryExpression correlation = null;
				Type correlationType = null;
				// A source that is not a call is the related collection itself; for a call, the
				// type is that of the member under its Arguments[0] chain.
				if (m.Arguments[0].NodeType != ExpressionType.Call)
				{
					correlation =
						GetLambdaExpression(GetCorrelation(m.Arguments[0].Type, m.Arguments[0].Type.GetGenericArguments()[0]).Arguments[1]).Body as BinaryExpression;

					correlationType =
						m.Arguments[0].Type.GetGenericArguments()[0];
				}
				else
				{
					correlationType = GetMemberSourceType(m);
					correlation =
						GetLambdaExpression(GetCorrelation(correlationType, correlationType.GetGenericArguments()[0]).Arguments[1]).Body as BinaryExpression;
				}

				MethodCallExpression whereCorrelation =
					QueryableMethodsProvider.GetWhereCall(correlationType, "source", correlation);

				sqlParser.VisitMethodCall(whereCorrelation);

				sqlParser.Translate(m);

				parameterCount = sqlParser.ParameterCount;

				terms.Push(
					Expression.Constant(
						new BoxedConstant(sqlParser.GetSQLStatement())));
			}

			/// <summary>
			/// Any becomes a count subquery compared with &gt; 0. It counts the related rows that
			/// match the outer row and, when a predicate is given, also satisfy it.
			/// </summary>
			private void GetAnyCall(MethodCallExpression m)
			{
				SqlExpressionParser sqlParser =
					new SqlExpressionParser(indentLevel, outerStatement, AggregateType.Count, this.outerStatement.syntaxHelper, parameterCount);

				BinaryExpression correlation = null;
				MethodCallExpression correlatedQuery = null;
				if (m.Arguments[0].NodeType != ExpressionType.Call)
				{
					correlation =
						GetLambdaExpression(
							GetCorrelation(
							m.Arguments[0].Type,
							m.Arguments[0].Type.GetGenericArguments()[0]).Arguments[1]).Body as BinaryExpression;

					Type sourceType =
						m.Arguments[0].Type.GetGenericArguments()[0];

					MethodCallExpression whereCorrelation =
						QueryableMethodsProvider.GetWhereCall(sourceType, "source", correlation);

					if (m.Arguments.Count == 2)
					{
						correlatedQuery =
							QueryableMethodsProvider.GetWhereCall(
							sourceType,
							"source",
							GetLambdaExpression(m.Arguments[1]).Body as BinaryExpression);

						sqlParser.Visit(correlatedQuery);
					}

					// The predicate's Where was visited first, so Translate merges the correlation
					// into the same WHERE.
					sqlParser.Translate(whereCorrelation);
				}
				else
				{
					Type sourceType = GetMemberSourceType(m);
					correlation =
						GetLambdaExpression(
							GetCorrelation(
							sourceType,
							sourceType.GetGenericArguments()[0]).Arguments[1]).Body as BinaryExpression;

					MethodCallExpression whereCorrelation =
						QueryableMethodsProvider.GetWhereCall(sourceType.GetGenericArguments()[0], "source", correlation);

					sqlParser.VisitMethodCall(whereCorrelation);

					if (m.Arguments.Count == 2)
					{
						correlatedQuery =
							QueryableMethodsProvider.GetWhereCall(
							sourceType,
							"source",
							GetLambdaExpression(m.Arguments[1]).Body as BinaryExpression);

						sqlParser.Visit(correlatedQuery);
					}

					sqlParser.Translate(m.Arguments[0] as MethodCallExpression);
				}

				parameterCount = sqlParser.ParameterCount;

				string predicate = Environment.NewLine + "(" + sqlParser.GetSQLStatement() + ") > 0" + Environment.NewLine;
				terms.Push(
					Expression.Constant(
						new BoxedConstant(predicate)));
			}

			/// <summary>
			/// All becomes a count of related rows that fail the condition, compared with = 0. The
			/// correlation and NOT condition are joined into one predicate.
			/// </summary>
			private void GetAllCall(MethodCallExpression m)
			{
				SqlExpressionParser sqlParser =
					new SqlExpressionParser(indentLevel, outerStatement, AggregateType.Count, this.outerStatement.syntaxHelper, parameterCount);

				LambdaExpression condition =
					GetLambdaExpression(m.Arguments[1]);


				BinaryExpression correlation = null;
				if (m.Arguments[0].NodeType != ExpressionType.Call)
				{
					correlation =
						Expression.And(
							GetLambdaExpression(
								GetCorrelation(
								m.Arguments[0].Type,
								m.Arguments[0].Type.GetGenericArguments()[0]).Arguments[1]).Body as BinaryExpression,
								Expression.Not(
								condition.Body));

					Type sourceType =
						m.Arguments[0].Type.GetGenericArguments()[0];

					MethodCallExpression whereCorrelation =
						QueryableMethodsProvider.GetWhereCall(sourceType, "source", correlation);

					sqlParser.Translate(whereCorrelation);
				}
				else
				{
					Type sourceType =
						GetMemberSourceType(m);

					correlation =
						Expression.And(
							GetLambdaExpression(
								GetCorrelation(
								sourceType,
								sourceType.GetGenericArguments()[0]).Arguments[1]).Body as BinaryExpression,
								Expression.Not(
								condition.Body));

					MethodCallExpression whereCorrelation =
						QueryableMethodsProvider.GetWhereCall(sourceType.GetGenericArguments()[0], "source", correlation);

					sqlParser.VisitMethodCall(whereCorrelation);

					sqlParser.Translate(m.Arguments[0] as MethodCallExpression);
				}

				parameterCount = sqlParser.ParameterCount;

				string predicate = Environment.NewLine + "(" + sqlParser.GetSQLStatement() + ") = 0" + Environment.NewLine;

				terms.Push(
					Expression.Constant(
						new BoxedConstant(predicate)));
			}

			/// <summary>
			/// Handles aggregates without a selector, such as Count(). It translates an identity
			/// Select over the correlated Where one level deeper, with the aggregate type taken
			/// from the method's name.
			/// </summary>
			private string GetCount(MethodCallExpression method)
			{
				Type tableType =
					method.Method.GetGenericArguments()[0];

				MethodCallExpression getCorrelation =
					GetCorrelation(method.Arguments[0].Type, tableType);

				MethodCallExpression getCount =
					QueryableMethodsProvider.GetSelectCall(getCorrelation);

				SqlExpressionParser sqlParser =
					new SqlExpressionParser(indentLevel + 1, this.outerStatement, GetAggregateTypeFromName(method.Method.Name), this.outerStatement.syntaxHelper, parameterCount);

				sqlParser.Translate(getCount);
				parameterCount = sqlParser.ParameterCount;

				return AddAlias(method, sqlParser.GetSQLStatement());
			}

			/// <summary>
			/// Handles aggregates with a selector, such as c.Orders.Sum(o =&gt; o.Freight). The
			/// selector projects the correlated rows of a statement one level deeper, whose select
			/// list is the keyword applied to the selector. The result is stored as an alias keyed
			/// by the call's text.
			/// </summary>
			private string GetAggregate(MethodCallExpression method)
			{
				if (method.Arguments.Count == 1)
				{
					return GetCount(method);
				}

				// The selector is expected here as a plain lambda; a quoted one fails the cast.
				LambdaExpression argument =
					(LambdaExpression)method.Arguments[1];

				Type aggregateSourceType =
					argument.Parameters[0].Type;

				// A selector over another type whose body is itself a call aggregates an
				// aggregate, and GetNestedAggregate handles it.
				if (aggregateSourceType != lambdaExpression.Parameters[0].Type &&
					argument.Body.NodeType == ExpressionType.Call)
				{
					return GetNestedAggregate(method);
				}

				ParameterExpression sourceParameter =
					Expression.Parameter(aggregateSourceType, argument.Parameters[0].Name);
				LambdaExpression aggregateSelectProjection =
					Expression.Lambda(argument.Body, sourceParameter);

				MethodCallExpression getCorrelation =
					GetCorrelation(method.Arguments[0].Type, aggregateSourceType);

				MethodCallExpression getAggregate =
					QueryableMethodsProvider.GetSelectCall(getCorrelation, aggregateSelectProjection);

				SqlExpressionParser sqlParser =
					new SqlExpressionParser(indentLevel + 1, this.outerStatement, GetAggregateTypeFromName(method.Method.Name), this.outerStatement.syntaxHelper, parameterCount);

				sqlParser.Translate(getAggregate);
				parameterCount = sqlParser.ParameterCount;

				return AddAlias(method, sqlParser.GetSQLStatement());
			}

			/// <summary>
			/// Aggregates an inner aggregate. The inner statement selects the correlation key and
			/// the inner call's value as KeyAggregatePair members. The outer text reads SELECT
			/// keyword(Aggregate) FROM (inner) AS aggregateN, where N is this handler's level.
			/// </summary>
			private string GetNestedAggregate(MethodCallExpression method)
			{
				LambdaExpression argument =
					(LambdaExpression)method.Arguments[1];

				MethodCallExpression call =
					argument.Body as MethodCallExpression;

				Type aggregateSourceType =
					argument.Parameters[0].Type;

				Expression keyExpression = null;

				ParameterExpression aggregateParameter =
					Expression.Parameter(aggregateSourceType, "source");

				MethodCallExpression getCorrelation =
					GetCorrelation(method.Arguments[0].Type, aggregateSourceType);

				// The left side of the correlation, which is the inner row's foreign key member.
				keyExpression =
					(
						GetLambdaExpression(
						getCorrelation.Arguments[1]).Body as BinaryExpression
					).Left;

				Type pairType =
					typeof(KeyAggregatePair<,>).MakeGenericType(new Type[] { keyExpression.Type, argument.Body.Type });

				ConstructorInfo pairConstructor =
					pairType.GetConstructor(new Type[] { keyExpression.Type, argument.Body.Type });

				NewExpression projection =
					Expression.New(
						pairConstructor,
						new Expression[] { keyExpression, call },
						new PropertyInfo[] { pairType.GetProperty("Key"), pairType.GetProperty("Aggregate") }
					);

				LambdaExpression aggregateSelectProjection =
					Expression.Lambda(projection, aggregateParameter);

				MethodCallExpression getAggregate =
					QueryableMethodsProvider.GetSelectCall(getCorrelation, aggregateSelectProjection);

				SqlExpressionParser sqlParser =
					new SqlExpressionParser(indentLevel + 2, this.outerStatement, AggregateType.None, this.outerStatement.syntaxHelper, parameterCount);

				sqlParser.Translate(getAggregate);
				parameterCount = sqlParser.ParameterCount;

				string aggregateType = null;
				switch (method.Method.Name)
				{
					case "Count":
						aggregateType = this.outerStatement.syntaxHelper.GetCountKeyword();
						break;
					case "Sum":
						aggregateType = this.outerStatement.syntaxHelper.GetSumKeyword();
						break;
					case "Min":
						aggregateType = this.outerStatement.syntaxHelper.GetMinKeyword();
						break;
					case "Max":
						aggregateType = this.outerStatement.syntaxHelper.GetMaxKeyword();
						break;
					case "Average":
						aggregateType = this.outerStatement.syntaxHelper.GetAverageKeyword();
						break;
					default:
						throw new ArgumentException();
				}

				string nestedAggregate =
					GetIndentation(indentLevel) + "SELECT " + aggregateType + "(Aggregate)" + Environment.NewLine +
					GetIndentation(indentLevel) + "FROM (" + Environment.NewLine +
					sqlParser.GetSQLStatement() +
					GetIndentation(indentLevel) + ") AS aggregate" + indentLevel;

				return AddAlias(method, nestedAggregate);
			}

			/// <summary>
			/// Builds a Where over sourceType comparing its foreign key with the outer row's
			/// primary key, written as a BoxedConstant placeholder that the outer statement's
			/// replacement turns into its alias. For a generic outer row, such as a join pair, the
			/// single generic argument with a property of methodType is taken as the table; Single
			/// throws when none or several match.
			/// </summary>
			private MethodCallExpression GetCorrelation(
				Type methodType,
				Type sourceType)
			{
				Type declaringType = this.lambdaExpression.Parameters[0].Type;

				BinaryExpression binaryExpression =
					null;

				Type[] innerTypes =
					declaringType.GetGenericArguments();

				if (innerTypes.Length == 0)
				{
					binaryExpression =
						GetCorrelationCondition(methodType, sourceType, declaringType, GetTypeGuid(declaringType) + ".");
				}
				else
				{
					Type memberType =
						innerTypes
						.Where(
							t => t.GetProperties()
							.Any(p => p.PropertyType == methodType))
						.Single();

					binaryExpression =
						GetCorrelationCondition(methodType, sourceType, memberType, GetTypeGuid(declaringType) + "." + GetTypeGuid(memberType) + ".");
				}

				MethodCallExpression getCorrelation =
						QueryableMethodsProvider.GetWhereCall(sourceType, "source", binaryExpression);

				return getCorrelation;
			}

			/// <summary>
			/// The foreign key is the OtherKey of the outer type's property of methodType. The
			/// comparison reads inner.ForeignKey == "&lt;prefix&gt;&lt;primary key&gt;".
			/// </summary>
			private BinaryExpression GetCorrelationCondition(Type methodType, Type sourceType, Type declaringType, string tableAlias)
			{
				string foreignKey =
					GetForeignKey(declaringType, methodType);

				MemberExpression relation =
					Expression.MakeMemberAccess(
						Expression.Parameter(sourceType, sourceType.Name),
						sourceType.GetProperty(foreignKey));

				BinaryExpression relationEquals =
					Expression.Equal(relation, Expression.Constant(new BoxedConstant(tableAlias + GetPrimaryKey(declaringType))));

				return relationEquals;
			}

			/// <summary>
			/// Accepts only the five aggregate names; anything else throws ArgumentException.
			/// </summary>
			private static AggregateType GetAggregateTypeFromName(string name)
			{
				switch (name)
				{
					case "Count":
						return AggregateType.Count;
					case "Sum":
						return AggregateType.Sum;
					case "Min":
						return AggregateType.Min;
					case "Max":
						return AggregateType.Max;
					case "Average":
						return AggregateType.Average;
					default:
						throw new ArgumentException();
				}
			}

			/// <summary>
			/// Records column aliases for the projection, then reduces to the expression's text,
			/// which only those aliases give meaning.
			/// </summary>
			private void GetNew(NewExpression newExpression)
			{
				foreach (Expression arg in newExpression.Arguments)
				{
					GetOperandValue();
				}

				ReadOnlyCollection<Expression> arguments =
					newExpression.Arguments;

				ReadOnlyCollection<MemberInfo> members =
					newExpression.Members;

				// A new object nested inside the lambda's result. A separate handler over the same
				// parameter type collects its aliases, which are stored both under this lambda's
				// prefix and bare.
				if (newExpression.Type != lambdaExpression.Body.Type)
				{
					LambdaExpressionHandler newHandler =
						new LambdaExpressionHandler(indentLevel + 1, Expression.Lambda(newExpression, Expression.Parameter(lambdaExpression.Parameters[0].Type, "source")), this.outerStatement);

					foreach (KeyValuePair<string, string> kvp in newHandler.aliases)
					{
						aliases[this.lambdaExpressionId + "." + kvp.Key] = kvp.Value;
						aliases[kvp.Key] = kvp.Value;
					}
				}
				else
				{
					for (int i = 0; i < arguments.Count; i++)
					{
						string memberName = null;
						// Members may list property getters, so "get_" is cut to match the
						// property name.
						if (members[i].Name.StartsWith("get_"))
						{
							memberName = members[i].Name.Substring(4);
						}
						else
						{
							memberName = members[i].Name;
						}

						string memberNameAlias = this.lambdaExpressionId + "." + memberName;

						string memberImplementation = null;

						switch (arguments[i].NodeType)
						{
							case ExpressionType.Call:
								if (!IsAggregateMethod(arguments[i] as MethodCallExpression))
								{
									continue;
								}

								string key = arguments[i].ToString();

								// For an aggregate member, its subquery alias gains " AS
								// <prefix>.Name", and the prefixed name itself maps to the bare
								// member name.
								if (aliases.ContainsKey(key))
								{
									aliases[key] = aliases[key] + " AS " + memberNameAlias;
								}
								memberImplementation = memberName;
								break;
							case ExpressionType.MemberAccess:
								if (!arguments[i].Type.IsValueType &&
									arguments[i].Type != typeof(string))
								{
									continue;
								}

								// A value-typed or string member maps "<prefix>.Member" to its
								// column placeholder. Reference-typed members and other nodes get
								// no alias.
								memberImplementation = GetHashedName(arguments[i] as MemberExpression);
								break;
							default:
								continue;
						}
						aliases[memberNameAlias] = memberImplementation;
					}
				}

				terms.Push(Expression.Constant(
					new BoxedConstant(newExpression.ToString())));
			}

			/// <summary>
			/// The right operand was pushed last and is popped first. For a &gt; b the caller gets
			/// left "a" and right "b".
			/// </summary>
			private void GetBinaryOperands(out string leftOperand, out string rightOperand)
			{
				rightOperand =
					GetOperandValue();

				leftOperand =
					GetOperandValue();
			}

			private string GetUnaryOperand()
			{
				return GetOperandValue();
			}

			/// <summary>
			/// Reduces whatever is on top until it is SQL text, then pops and returns that text.
			/// </summary>
			private string GetOperandValue()
			{
				while (terms.Peek().Type != typeof(BoxedConstant))
				{
					GetExpression();
				}

				Expression operandCandidate =
					terms.Pop();

				return (operandCandidate as ConstantExpression).Value.ToString();
			}

			/// <summary>
			/// Wraps a subquery in parentheses on lines of their own, indented to the level.
			/// </summary>
			private static string GetProjectionSql(int indentLevel, string projection)
			{
				return
					Environment.NewLine +
					GetIndentation(indentLevel) + "(" + Environment.NewLine +
					projection +
					GetIndentation(indentLevel) + ") " + Environment.NewLine;
			}

			/// <summary>
			/// x.Customer.Name in a lambda over Order gives "&lt;Order GUID&gt;.&lt;Customer
			/// GUID&gt;.Name". Value and string members keep their name, others become their type's
			/// GUID, and the chain down to the root's type forms the prefix.
			/// </summary>
			private static string GetHashedName(MemberExpression m)
			{
				string name = null;

				if (m.Type == typeof(string) || m.Type.IsValueType)
				{
					name = m.Member.Name;
				}
				else
				{
					name = GetTypeGuid(m.Type).ToString();
				}

				if (m.Expression.NodeType == ExpressionType.MemberAccess)
				{
					return GetHashedName((MemberExpression)m.Expression) + "." + name;
				}

				return GetTypeGuid(m.Expression.Type).ToString() + "." + name;
			}

			/// <summary>
			/// Returns the type at the root of a member chain or of a call's Arguments[0] chain; it
			/// decides whether an expression reads the lambda's own row.
			/// </summary>
			private Type GetSourceType(Expression expression)
			{
				switch (expression.NodeType)
				{
					case ExpressionType.MemberAccess:
						return GetSourceType((expression as MemberExpression).Expression);
					case ExpressionType.Convert:
					case ExpressionType.ConvertChecked:
						return GetSourceType((expression as UnaryExpression).Operand);
					case ExpressionType.Constant:
					case ExpressionType.Parameter:
						return expression.Type;
					case ExpressionType.Call:
						return GetSourceType((expression as MethodCallExpression).Arguments[0]);
					default:
						throw new ArgumentException();
				}
			}

			/// <summary>
			/// Unlike GetSourceType, this stops at the first member access and returns that
			/// member's type, e.g. the collection type of c.Orders.
			/// </summary>
			private Type GetMemberSourceType(Expression expression)
			{
				switch (expression.NodeType)
				{
					case ExpressionType.MemberAccess:
						return expression.Type;
					case ExpressionType.Convert:
					case ExpressionType.ConvertChecked:
						return GetMemberSourceType((expression as UnaryExpression).Operand);
					case ExpressionType.Constant:
					case ExpressionType.Parameter:
						return expression.Type;
					case ExpressionType.Call:
						return GetMemberSourceType((expression as MethodCallExpression).Arguments[0]);
					default:
						throw new ArgumentException();
				}
			}

			/// <summary>
			/// Picks the first property whose ColumnAttribute has IsPrimaryKey; First throws
			/// InvalidOperationException when no property has one.
			/// </summary>
			private static string GetPrimaryKey(Type sourceType)
			{
				Type columnAttribute = typeof(ColumnAttribute);

				string primaryKey =
					sourceType.GetProperties()
					.Where(
						property =>
							property.GetCustomAttributes(columnAttribute, false).Length != 0
							&& ((ColumnAttribute)property.GetCustomAttributes(columnAttribute, false)[0]).IsPrimaryKey)
					.Select(property => property.Name)
					.First();

				return primaryKey;
			}

			/// <summary>
			/// Returns the OtherKey of the first property of memberType; that property must carry
			/// AssociationAttribute.
			/// </summary>
			private static string GetForeignKey(Type sourceType, Type memberType)
			{
				Type associationAttribute = typeof(AssociationAttribute);

				string foreignKey =
					sourceType.GetProperties()
					.Where(property => property.PropertyType == memberType)
					.Select(property => ((AssociationAttribute)property.GetCustomAttributes(associationAttribute, false)[0]).OtherKey)
					.First();

				return foreignKey;
			}

			/// <summary>
			/// Distinct keeps first-seen order, which becomes the order of the select list.
			/// </summary>
			public string[] GetAccessedFields()
			{
				return accessedColumns.Distinct().ToArray();
			}

			/// <summary>
			/// Stores the parenthesized subquery under the call's text and returns it, so both the
			/// accessed column of that text and ReplaceAliases resolve to the subquery.
			/// </summary>
			private string AddAlias(MethodCallExpression method, string projection)
			{
				string key = method.ToString();

				aliases[key] = GetProjectionSql(indentLevel, projection);

				return aliases[key];
			}

			public string ReplaceAliases(string expression)
			{
				return ReplaceAliases(expression, true);
			}

			/// <summary>
			/// Replaces every alias key with its value in dictionary order; false returns the text
			/// unchanged.
			/// </summary>
			public string ReplaceAliases(string expression, bool replaceAliases)
			{
				if (!replaceAliases)
				{
					return expression;
				}

				StringBuilder aliasedExpression =
					new StringBuilder(expression);

				foreach (KeyValuePair<string, string> alias in aliases)
				{
					aliasedExpression.Replace(alias.Key, alias.Value);
				}

				return aliasedExpression.ToString();
			}

			/// <summary>
			/// Rewrites member accesses the reducer cannot write directly into marker calls, and
			/// conditionals into their chosen branch.
			/// </summary>
			private class Normalizer : ExpressionVisitor
			{
				private static readonly MethodInfo isNotNullMethod =
					typeof(Normalizer).GetMethod("IsNotNull", BindingFlags.Static | BindingFlags.Public);
				private static readonly MethodInfo getDateValue =
					typeof(Normalizer).GetMethod("GetDateValue", BindingFlags.Static | BindingFlags.Public);
				private static readonly MethodInfo getStringLength =
					typeof(Normalizer).GetMethod("GetStringLength", BindingFlags.Static | BindingFlags.Public);

				public Expression Normalize(Expression e)
				{
					return Visit(e);
				}

				/// <summary>
				/// m.Expression is not visited, so only the outermost member of a chain is
				/// rewritten. Nullable Value becomes the nullable member itself, and HasValue
				/// becomes IsNotNull(member).
				/// </summary>
				protected override Expression VisitMemberAccess(MemberExpression m)
				{
					if (m.Member.DeclaringType.Name == "Nullable`1")
					{
						switch (m.Member.Name)
						{
							case "Value":
								{
									return m.Expression;
								}
							case "HasValue":
								{
									MethodInfo isNotNullGeneric =
										isNotNullMethod.MakeGenericMethod(new Type[] { m.Expression.Type });

									return Expression.Call(isNotNullGeneric, new Expression[] { m.Expression });
								}
						}
					}

					// The member nearest the root is used: x.OrderDate.Value.Year becomes
					// GetDateValue(x.OrderDate, "Year"), and x.Name.Length becomes
					// GetStringLength(x.Name).
					MemberExpression node = m;
					while (node.Expression is MemberExpression)
					{
						node = (MemberExpression)node.Expression;
					}

					if (m.Member.DeclaringType == typeof(DateTime))
					{
						MethodInfo getDateValueGeneric =
							getDateValue.MakeGenericMethod(new Type[] { m.Type, node.Type });

						return Expression.Call(getDateValueGeneric, new Expression[] { node, Expression.Constant(m.Member.Name) });
					}
					if (m.Member.DeclaringType == typeof(string))
					{
						return Expression.Call(getStringLength, new Expression[] { node });
					}

					return m;
				}

				/// <summary>
				/// The test must be a constant; any other test throws. The chosen branch replaces
				/// the node without being visited, and Executor.VisitConditional makes the same
				/// choice.
				/// </summary>
				protected override Expression VisitConditional(ConditionalExpression c)
				{
					bool test =
						(bool)(c.Test as ConstantExpression).Value;

					if (test)
					{
						return c.IfTrue;
					}

					return c.IfFalse;
				}

				/// <summary>
				/// These markers are matched by name in GetMethodCall; invoking one throws
				/// InvalidOperationException.
				/// </summary>
				public static bool IsNotNull<T>(T o)
				{
					throw new InvalidOperationException();
				}

				public static T GetDateValue<T, TMember>(TMember member, string datePart)
				{
					throw new InvalidOperationException();
				}

				public static int GetStringLength(string member)
				{
					throw new InvalidOperationException();
				}
			}

			/// <summary>
			/// The row of a nested aggregate's inner statement; its Aggregate property name is the
			/// column the outer text aggregates.
			/// </summary>
			public struct KeyAggregatePair<T, V>
			{
				private readonly T key;
				public T Key { get { return this.key; } }

				private readonly V aggregate;
				public V Aggregate { get { return this.aggregate; } }

				public KeyAggregatePair(T key, V aggregate)
				{
					this.key = key;
					this.aggregate = aggregate;
				}
			}
		}

		/// <summary>
		/// Marks a constant as SQL text rather than a value, so GetOperandValue stops at it and
		/// Executor binds no parameter for it.
		/// </summary>
		private class BoxedConstant
		{
			private string expression;

			public BoxedConstant(string expression)
			{
				this.expression = expression;
			}

			public string Expression { get { return this.expression; } }

			/// <summary>
			/// Expression.Equal needs an equality operator for a string, int or int? member
			/// compared with a BoxedConstant correlation value, and these overloads supply one.
			/// They throw if run.
			/// </summary>
			public static bool operator ==(string s, BoxedConstant bc)
			{
				throw new InvalidOperationException();
			}

			public static bool operator !=(string s, BoxedConstant bc)
			{
				throw new InvalidOperationException();
			}

			public static bool operator ==(int i, BoxedConstant bc)
			{
				throw new InvalidOperationException();
			}

			public static bool operator !=(int i, BoxedConstant bc)
			{
				throw new InvalidOperationException();
			}

			public static bool operator ==(int? i, BoxedConstant bc)
			{
				throw new InvalidOperationException();
			}

			public static bool operator !=(int? i, BoxedConstant bc)
			{
				throw new InvalidOperationException();
			}

			public override string ToString()
			{
				return expression;
			}
		}

		/// <summary>
		/// Builds Select and Where calls over a ParameterExpression named "source" in place of a
		/// table, so sub-statements can be translated without a query object.
		/// </summary>
		private static class QueryableMethodsProvider
		{
			private static readonly MethodInfo[] queryableMethods =
				typeof(Queryable).GetMethods();
			private static readonly MethodInfo selectMethod =
				queryableMethods.Where(
					q => q.Name == "Select" && q.GetGenericArguments().Length == 2)
					.Select(q => q.GetGenericMethodDefinition()).First();
			private static readonly MethodInfo whereMethod =
				queryableMethods.Where(
					q => q.Name == "Where" && q.GetGenericArguments().Length == 1)
					.Select(q => q.GetGenericMethodDefinition()).First();
			private static readonly MethodInfo countMethod =
					queryableMethods.Where(a => a.Name == "Count" && a.GetParameters().Count() == 1).First();
			private static readonly Type queryableType =
				typeof(IQueryable<>);

			/// <summary>
			/// Builds source.Select(param =&gt; param) over IQueryable&lt;sourceType&gt;.
			/// </summary>
			public static MethodCallExpression GetSelectCall(Type sourceType)
			{
				Type queryableTableType =
					GetQueryableType(sourceType);

				ParameterExpression queryableParameter =
					Expression.Parameter(queryableTableType, "source");

				ParameterExpression tableParameter =
					Expression.Parameter(sourceType, "param");

				LambdaExpression selectAll =
					Expression.Lambda(tableParameter, tableParameter);

				return GetSelectCall(queryableParameter, selectAll);
			}

			public static MethodCallExpression GetSelectCall(Expression source)
			{
				Type tableType =
					source.Type.GetGenericArguments()[0];

				ParameterExpression tableParameter =
					Expression.Parameter(tableType, "param");

				LambdaExpression selectAll =
					Expression.Lambda(tableParameter, tableParameter);

				return GetSelectCall(source, selectAll);
			}

			/// <summary>
			/// The projection goes in as a ConstantExpression holding the lambda.
			/// GetLambdaExpression unwraps it, and Executor skips it as an object-typed value.
			/// </summary>
			public static MethodCallExpression GetSelectCall(Expression source, LambdaExpression projectionSelector)
			{
				MethodInfo selectCall =
					GetSelectMethod(
					source.Type.GetGenericArguments()[0],
					projectionSelector.Type.GetGenericArguments()[1]);

				return Expression.Call(
					selectCall,
					source,
					Expression.Constant(projectionSelector));
			}

			public static MethodCallExpression GetSelectCall(Type sourceType, LambdaExpression projectionSelector)
			{
				Type queryableTableType =
					GetQueryableType(sourceType);

				ParameterExpression queryableParameter =
					Expression.Parameter(queryableTableType, "source");

				return GetSelectCall(queryableParameter, projectionSelector);
			}

			/// <summary>
			/// The lambda gets a new parameter named sourceName. Translation matches members by
			/// type, so the condition may use another parameter object of the same type.
			/// </summary>
			public static MethodCallExpression GetWhereCall(Type sourceType, string sourceName, BinaryExpression condition)
			{
				Type queryableTableType =
					GetQueryableType(sourceType);

				LambdaExpression lambda =
					Expression.Lambda(
						condition,
						Expression.Parameter(sourceType, sourceName));

				MethodInfo whereCall =
					GetWhereMethod(sourceType);

				ParameterExpression queryableParameter =
					Expression.Parameter(queryableTableType, "source");

				MethodCallExpression methodCall =
					Expression.Call(
						whereCall,
						queryableParameter,
						lambda);

				return methodCall;
			}

			public static Type GetQueryableType(Type tableType)
			{
				return queryableType.MakeGenericType(new Type[] { tableType });
			}

			public static MethodInfo GetCountMethod(Type tableType)
			{
				return countMethod.MakeGenericMethod(new Type[] { tableType });
			}

			private static MethodInfo GetSelectMethod(Type tableType, Type projectionSelectorType)
			{
				return selectMethod.MakeGenericMethod(new Type[] { tableType, projectionSelectorType });
			}

			private static MethodInfo GetWhereMethod(Type tableType)
			{
				return whereMethod.MakeGenericMethod(new Type[] { tableType });
			}
		}

		/// <summary>
		/// Compiles a selector into a Func&lt;DbDataReader, T&gt;. Each column the selector reads
		/// from the row becomes a reader call at a position handed out in first-met order and
		/// guarded by IsDBNull. Binders are cached by parameter type, selector text and selector
		/// type.
		/// </summary>
		private class Binder : ExpressionVisitor
		{
			private static readonly MethodInfo getBoolean =
				typeof(DbDataReader).GetMethod("GetBoolean");
			private static readonly MethodInfo getByte =
				typeof(DbDataReader).GetMethod("GetByte");
			private static readonly MethodInfo getChar =
				typeof(DbDataReader).GetMethod("GetChar");
			private static readonly MethodInfo getDateTime =
				typeof(DbDataReader).GetMethod("GetDateTime");
			private static readonly MethodInfo getDecimal =
				typeof(DbDataReader).GetMethod("GetDecimal");
			private static readonly MethodInfo getDouble =
				typeof(DbDataReader).GetMethod("GetDouble");
			private static readonly MethodInfo getGUID =
				typeof(DbDataReader).GetMethod("GetGuid");
			private static readonly MethodInfo getInt16 =
				typeof(DbDataReader).GetMethod("GetInt16");
			private static readonly MethodInfo getInt32 =
				typeof(DbDataReader).GetMethod("GetInt32");
			private static readonly MethodInfo getInt64 =
				typeof(DbDataReader).GetMethod("GetInt64");
			private static readonly MethodInfo getString =
				typeof(DbDataReader).GetMethod("GetString");
			private static readonly MethodInfo getValue =
				typeof(DbDataReader).GetMethod("GetValue");
			private static readonly MethodInfo isDbNull =
				typeof(DbDataReader).GetMethod("IsDBNull");

			private static readonly ThreadSafeCache<string, Binder> binderCache =
				new ThreadSafeCache<string, Binder>();

			private static readonly MethodInfo convert =
				typeof(Binder).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Where(
					m => m.Name == "Convert"
				).First().GetGenericMethodDefinition();

			private static readonly MethodInfo partialEval =
				typeof(Evaluator).GetMethods().Where(
					partial => partial.Name == "PartialEval" && partial.GetParameters().Count() == 1
				).First();

			private readonly LambdaExpression selector;
			private readonly LambdaExpression binderLambda;
			private readonly Delegate binderMethod;
			/// <summary>
			/// Maps a column key to its reader position. Positions 0, 1, 2 and so on go to distinct
			/// keys as they are first met, and a repeated member reuses its position.
			/// </summary>
			private readonly Dictionary<string, int> fieldPositions =
				new Dictionary<string, int>();
			private readonly ParameterExpression reader =
				Expression.Parameter(typeof(DbDataReader), "reader");

			private Binder(LambdaExpression selector)
			{
				this.selector = selector;

				// param => param reads every property in name order; any other selector is
				// rewritten member by member.
				if (selector.Body.NodeType != ExpressionType.Parameter)
				{
					binderLambda = Expression.Lambda(
						(Visit(selector) as LambdaExpression).Body, reader);
				}
				else
				{
					binderLambda = GetBindingLambda(selector);
				}

				binderMethod = binderLambda.Compile();
			}

			public static Delegate GetBinder(LambdaExpression selector)
			{
				string key = GetTypeGuid(selector.Parameters[0].Type) +
					selector.ToString() +
					GetTypeGuid(selector.Type);

				if (binderCache.ContainsKey(key))
				{
					return binderCache[key].binderMethod;
				}

				Binder binder = new Binder(selector);

				binderCache.TryAdd(key, binder);

				return binder.binderMethod;
			}

			/// <summary>
			/// Members not rooted at the row parameter, such as captured values, are left as they
			/// are.
			/// </summary>
			protected override Expression VisitMemberAccess(MemberExpression m)
			{
				Type accessedType =
					GetAccessedType(m);

				if (accessedType != selector.Parameters[0].Type)
				{
					return m;
				}

				List<MemberExpression> memberStack =
					new List<MemberExpression>();

				memberStack.Add(m);

				// Walks up the chain to the member declared on the row type, e.g. [Year, Value,
				// OrderDate] for x.OrderDate.Value.Year.
				while (memberStack[memberStack.Count - 1].Member.DeclaringType != accessedType)
				{
					memberStack.Add(
						(MemberExpression)(memberStack[memberStack.Count - 1]).Expression);
				}

				// A member of a DateTime column, such as OrderDate.Value.Year, is no column of its
				// own: the column is read and the members are applied to it in memory.
				MemberExpression column = memberStack[memberStack.Count - 1];
				bool isDateTimeMember = column != m && GetMemberType(column) == typeof(DateTime);

				int fieldPosition =
					GetFieldPosition(isDateTimeMember ? column : m);

				// Apart from the DateTime case, the whole chain is read as one column of m's type.
				if (!isDateTimeMember && GetAccessedType(column) == selector.Parameters[0].Type)
				{
					return GetFieldReader(m, fieldPosition);
				}

				// For x.OrderDate.Value.Year, OrderDate is read as a DateTime? and then Value and
				// Year are applied to it.
				Expression readerExpression =
					GetFieldReader(memberStack[memberStack.Count - 1], fieldPosition);

				for (int i = memberStack.Count - 2; i >= 0; i--)
				{
					readerExpression =
						Expression.MakeMemberAccess(
							readerExpression,
							memberStack[i].Member);
				}

				return readerExpression;
			}

			protected override Expression VisitMethodCall(MethodCallExpression m)
			{
				if (!IsAggregateMethod(m))
				{
					if (m.Method.DeclaringType == typeof(Queryable) ||
						m.Method.DeclaringType == typeof(Enumerable))
					{
						// A nested query inside a projection is evaluated per row: quoting it
						// closes over the row's values, which are partially evaluated, then it is
						// compiled and run by Convert<T>, so the object holds a query over that
						// row's values.
						if (m.Type.Name == "IQueryable`1")
						{
							MethodInfo convertGeneric =
								convert.MakeGenericMethod(new Type[] { m.Type });

							return Expression.Convert(
								Expression.Call(partialEval, Expression.Property(Expression.Quote(Expression.Lambda(base.VisitMethodCall(m))), "Body")),
								m.Type,
								convertGeneric);
						}
					}

					return base.VisitMethodCall(m);
				}

				// Only an aggregate over a member of the row is read as a column, keyed by the
				// call's text as the select list listed it.
				if (m.Arguments[0].NodeType != ExpressionType.MemberAccess)
				{
					return base.VisitMethodCall(m);
				}

				Type accessedType =
					GetAccessedType(m.Arguments[0] as MemberExpression);

				if (accessedType != selector.Parameters[0].Type)
				{
					return m;
				}

				int fieldPosition =
					GetFieldPosition(m.ToString());

				return GetFieldReader(m, fieldPosition);
			}

			/// <summary>
			/// DBNull yields null converted to the value's type; any other value is read by the
			/// typed reader method.
			/// </summary>
			private Expression GetFieldReader(Expression m, int fieldPosition)
			{
				ConstantExpression field =
					Expression.Constant(fieldPosition, typeof(int));

				Expression reading =
					GetReaderExpression(m, field);

				MethodCallExpression isNull =
					Expression.Call(reader, isDbNull, field);

				ConditionalExpression readingCondition =
					Expression.Condition(
						Expression.Not(isNull),
						reading,
						Expression.Convert(Expression.Constant(null), reading.Type));

				return readingCondition;
			}

			/// <summary>
			/// When the reader method returns another type, e.g. GetInt32 for an int? member, its
			/// result is converted.
			/// </summary>
			private Expression GetReaderExpression(Expression m, ConstantExpression field)
			{
				MethodInfo readerMethod =
					GetReaderMethod(m);
				MethodCallExpression call =
					Expression.Call(reader, readerMethod, field);

				if (readerMethod.ReturnType == m.Type)
				{
					return call;
				}

				return Expression.Convert(call, m.Type);
			}

			/// <summary>
			/// Chosen by the TypeCode of the underlying type of a Nullable. Object, and codes
			/// without a case of their own such as Single, fall back to GetValue.
			/// </summary>
			private static MethodInfo GetReaderMethod(Expression m)
			{
				Type memberType =
					GetMemberType(m);

				MethodInfo readerMethod = null;
				switch (Type.GetTypeCode(memberType))
				{
					case TypeCode.Boolean:
						readerMethod = getBoolean;
						break;
					case TypeCode.Byte:
						readerMethod = getByte;
						break;
					case TypeCode.Char:
						readerMethod = getChar;
						break;
					case TypeCode.DateTime:
						readerMethod = getDateTime;
						break;
					case TypeCode.Decimal:
						readerMethod = getDecimal;
						break;
					case TypeCode.Double:
						readerMethod = getDouble;
						break;
					case TypeCode.Int16:
						readerMethod = getInt16;
						break;
					case TypeCode.Int32:
						readerMethod = getInt32;
						break;
					case TypeCode.Int64:
						readerMethod = getInt64;
						break;
					case TypeCode.String:
						readerMethod = getString;
						break;
					case TypeCode.Object:
						readerMethod = getValue;
						break;
					default:
						if (m.Type == typeof(Guid))
						{
							readerMethod = getGUID;
						}
						else
						{
							readerMethod = getValue;
						}
						break;
				}

				return readerMethod;
			}

			/// <summary>
			/// Keyed by the root type's GUID and the member's text.
			/// </summary>
			private int GetFieldPosition(MemberExpression m)
			{
				return GetFieldPosition(GetTypeGuid(GetAccessedType(m)) + m.ToString());
			}

			private int GetFieldPosition(string fieldName)
			{
				if (fieldPositions.ContainsKey(fieldName))
				{
					return fieldPositions[fieldName];
				}

				int fieldPosition = fieldPositions.Count;

				fieldPositions.Add(fieldName, fieldPosition);

				return fieldPosition;
			}

			private static Type GetMemberType(Expression m)
			{
				Type memberType = null;
				if (m.Type.Name == "Nullable`1")
				{
					memberType =
						m.Type.GetGenericArguments()[0];
				}
				else
				{
					memberType =
						m.Type;
				}
				return memberType;
			}

			private static Type GetAccessedType(MemberExpression m)
			{
				if (m.Expression.NodeType == ExpressionType.MemberAccess)
				{
					return GetAccessedType((MemberExpression)m.Expression);
				}

				return m.Expression.Type;
			}

			/// <summary>
			/// Reads each value-typed or string property of the result type, sorted by name, from
			/// position i, the order in which GetFieldsFromReturnType lists them. A type with any
			/// such property that is read-only is built through its constructor instead.
			/// </summary>
			private LambdaExpression GetBindingLambda(LambdaExpression selector)
			{
				Type instanceType =
					selector.Body.Type;

				PropertyInfo[] instanceProperties =
					instanceType.GetProperties().Where(
						property => property.PropertyType.IsValueType || property.PropertyType == typeof(string)
					)
					.OrderBy(property => property.Name)
					.Select(property => instanceType.GetProperty(property.Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
					.ToArray();

				bool noSetter =
					instanceProperties.Any(p => !p.CanWrite);

				if (noSetter)
				{
					return GetBindingConstructor(instanceType);
				}

				MemberBinding[] bindings =
					new MemberBinding[instanceProperties.Length];

				for (int i = 0; i < instanceProperties.Length;i++)
				{
					Expression readerExpression =
						GetFieldReader(
							Expression.MakeMemberAccess(
							Expression.Parameter(instanceType, "param"),
							instanceProperties[i]),
							i);

					bindings[i] =
						Expression.Bind(
							instanceProperties[i],
							readerExpression);
				}

				return Expression.Lambda(
					Expression.MemberInit(Expression.New(instanceType), bindings),
					this.reader);
			}

			/// <summary>
			/// Constructor parameter i is read from column i with no null check. The first public
			/// constructor is used, and its parameter order must match the name-sorted select list.
			/// </summary>
			private LambdaExpression GetBindingConstructor(Type instanceType)
			{
				ConstructorInfo[] constructors =
					instanceType.GetConstructors();

				ParameterInfo[] parameters =
					constructors[0].GetParameters();

				List<Expression> readerMapping =
					new List<Expression>();

				for (int i = 0; i < parameters.Length;i++)
				{
					Expression readerExpression =
						GetReaderExpression(
							Expression.Parameter(
								parameters[i].ParameterType, "arg"),
							Expression.Constant(i));

					readerMapping.Add(readerExpression);
				}

				NewExpression constructor =
					Expression.New(constructors[0], readerMapping);

				return Expression.Lambda(constructor, this.reader);
			}

			/// <summary>
			/// Called from binder code with the partially evaluated nested query; it compiles the
			/// query to a parameterless delegate and returns the object it yields.
			/// </summary>
			private static T Convert<T>(Expression m)
			{
				return (T)Expression.Lambda(m).Compile().DynamicInvoke();
			}
		}

		/// <summary>
		/// The enumerable result of one statement run. Construction collects the values to bind
		/// from this run's tree. The first enumeration runs the SQL and keeps the rows, which later
		/// enumerations reuse.
		/// </summary>
		private class Executor<T> : ExpressionVisitor, IEnumerable<T>
		{
			private readonly DbConnection cachedConnection;
			private readonly SqlExpressionParser sqlExpressionParser;
			private readonly Func<DbDataReader, T> binder;
			private readonly List<object> parameters =
				new List<object>();
			private readonly MethodCallExpression[] replayedMethods;

			private List<T> result;

			public Executor(DbConnection connection, SqlExpressionParser sqlExpressionParser, Expression expression, Delegate binder, MethodCallExpression[] replayedMethods)
			{
				this.replayedMethods = replayedMethods;
				// Visiting only fills parameters, so it can run before the other fields are set.
				Visit(expression);

				this.cachedConnection = connection;
				this.sqlExpressionParser = sqlExpressionParser;
				this.binder = (Func<DbDataReader, T>)binder;
			}

			public IEnumerator<T> GetEnumerator()
			{
				GetResult();
				foreach (T element in result)
				{
					yield return element;
				}
			}

			private void GetResult()
			{
				if (result != null)
				{
					return;
				}

				result = new List<T>();

				// The supplied connection must implement ICloneable. A clone is opened and closed
				// here, also when the query or the binding throws, leaving the caller's connection
				// as it was.
				DbConnection connection = GetConnection();

				connection.Open();

				try
				{
					DbCommand cmd = connection.CreateCommand();
					cmd.CommandText = sqlExpressionParser.GetSQLStatement();

					PopulateParameters(cmd);

					DbDataReader reader = cmd.ExecuteReader();

					// An empty result leaves the list empty, and the finally block still closes
					// the connection.
					if (!reader.HasRows)
					{
						reader.Close();
						return;
					}

					while (reader.Read())
					{
						result.Add(binder(reader));
					}

					reader.Close();
				}
				finally
				{
					connection.Close();
				}
			}

			private DbConnection GetConnection()
			{
				return (DbConnection)(this.cachedConnection as ICloneable).Clone();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			private void PopulateParameters(DbCommand cmd)
			{
				for (int i = 0; i < parameters.Count; i++)
				{
					DbParameter parameter = cmd.CreateParameter();
					parameter.ParameterName =
						"@p" + (parameters.Count - (i + 1));
					parameter.Value =
						parameters[i];

					cmd.Parameters.Add(parameter);
				}
			}

			/// <summary>
			/// A call replayed in memory holds its own values, so only its source is searched for
			/// values of the SQL.
			/// </summary>
			protected override Expression VisitMethodCall(MethodCallExpression m)
			{
				if (replayedMethods.Contains(m))
				{
					Visit(m.Arguments[0]);

					return m;
				}

				return base.VisitMethodCall(m);
			}

			protected override Expression VisitConstant(ConstantExpression c)
			{
				// A null constant is written into the SQL as NULL, so no value is bound for it.
				if (c.Value != null)
				{
					// Booleans are bound as 1 and 0. Object-typed values, such as tables,
					// BoxedConstants and lambdas held as constants, bind nothing.
					switch (Type.GetTypeCode(c.Value.GetType()))
					{
						case TypeCode.Boolean:
							if ((bool)c.Value)
							{
								parameters.Add(1);
							}
							else
							{
								parameters.Add(0);
							}
							break;
						case TypeCode.Object:
							break;
						default:
							parameters.Add(c.Value);
							break;
					}
				}

				return c;
			}

			/// <summary>
			/// Only the branch Normalizer kept is visited, so the values of the dropped branch are
			/// not bound.
			/// </summary>
			protected override Expression VisitConditional(ConditionalExpression c)
			{
				bool test =
					(bool)(c.Test as ConstantExpression).Value;

				if (test)
				{
					return Visit(c.IfTrue);
				}

				return Visit(c.IfFalse);
			}
		}

		/// <summary>
		/// Rewrites a two-parameter result selector (l, r) =&gt; body into source =&gt; body over
		/// KeyValuePair&lt;L, R&gt;. l.X becomes source.Key.X and r.Y becomes source.Value.Y,
		/// giving a join's rows the single parameter that SelectHandler and the binder expect.
		/// </summary>
		private class MakeSelector : ExpressionVisitor
		{
			private readonly LambdaExpression selector;
			public LambdaExpression Selector { get { return this.selector; } }

			private readonly ParameterExpression leftSource;
			private readonly ParameterExpression rightSource;

			private readonly ParameterExpression selectorParam;

			private readonly PropertyInfo leftMemberInfo;
			private readonly PropertyInfo rightMemberInfo;

			public MakeSelector(LambdaExpression selector)
			{
				this.leftSource = selector.Parameters[0];
				this.rightSource = selector.Parameters[1];

				this.selectorParam =
					Expression.Parameter(
					typeof(KeyValuePair<,>).MakeGenericType(new Type[] { leftSource.Type, rightSource.Type }), "source");

				this.leftMemberInfo = this.selectorParam.Type.GetProperty("Key");
				this.rightMemberInfo = this.selectorParam.Type.GetProperty("Value");

				this.selector =
					Expression.Lambda((VisitLambda(selector) as LambdaExpression).Body, selectorParam);
			}

			protected override Expression VisitMemberAccess(MemberExpression m)
			{
				// Only members read directly off either parameter are rewritten here.
				if (m.Expression == leftSource || m.Expression == rightSource)
				{
					MemberExpression keyOrValue =
						Expression.MakeMemberAccess(
						selectorParam,
						m.Expression == leftSource ? this.leftMemberInfo : this.rightMemberInfo);

					return Expression.MakeMemberAccess(keyOrValue, m.Member);
				}

				return base.VisitMemberAccess(m);
			}
		}

		/// <summary>
		/// Chosen for a statement at construction; any value but None turns its select list into a
		/// single aggregate.
		/// </summary>
		private enum AggregateType
		{
			None,
			Count,
			Sum,
			Min,
			Max,
			Average
		}
	}
}
