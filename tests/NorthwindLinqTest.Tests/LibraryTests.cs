/*
 * xUnit tests that query a SQLite copy of Northwind through SqlQueryProvider. Some tests check the
 * rows that come back. Others check the SQL text from SqlExpressionParser.TranslateExpression
 * without running it. xUnit builds a new instance for each test, so each test gets its own
 * provider and query sources.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using LinqToSql;
using Xunit;

namespace NorthwindLinqTest.Tests
{
	/// <summary>
	/// Queries built as the form builds them, over the shipped Northwind database.
	/// </summary>
	public class LibraryTests
	{
		private readonly IQueryable<Customer> customers;
		private readonly IQueryable<Order> orders;

		public LibraryTests()
		{
			DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
			connection.ConnectionString = "Data Source=|DataDirectory|Northwind.db";
			// Both tables share one provider, so a join between them runs on one connection in one
			// dialect.
			QueryProvider provider = new SqlQueryProvider(connection, new SQLiteSyntaxHelper());

			customers = new Query<Customer>(provider);
			orders = new Query<Order>(provider);
		}

		[Fact]
		public void QueryReturnsTheRowsOfTheDatabase()
		{
			// Captured as a variable rather than a constant, so later lines can change it between
			// runs.
			string country = "UK";

			var ukOrders =
				from c in customers
				join o in orders on c.CustomerID equals o.CustomerID
				where c.Country == country
				orderby o.OrderDate
				select new { c.ContactName, o.OrderID };
			Assert.Equal(new[] { 10289, 10355, 10943, 10953, 11016 }, ukOrders.ToList().Select(row => row.OrderID));

			// c.Orders.Count() is counted for each customer, and the country filter stays bound to
			// the captured variable.
			var orderCounts = customers.Where(c => c.Country == country).Select(c => new { c.CustomerID, Count = c.Orders.Count() });
			Assert.Equal(new[] { "AROUT 3", "BSBEV 2" }, orderCounts.ToList().Select(row => row.CustomerID + " " + row.Count));

			// The cached SQL is run again with the variable's new value.
			country = "Brazil";
			Assert.Equal(new[] { "COMMI 1", "RICAR 1" }, orderCounts.ToList().Select(row => row.CustomerID + " " + row.Count));

			// The shipped database holds twelve customers.
			Assert.Equal(12, customers.ToList().Count);
			// Integer division keeps IDs 10600 through 10699, since 10643 / 100 = 106. Two of
			// these orders exist.
			Assert.Equal(new[] { 10643, 10692 }, orders.Where(o => o.OrderID / 100 == 106).Select(o => o.OrderID).ToList());
		}

		[Fact]
		public void SqlTextTakesValuesAsParameters()
		{
			string city = "London";

			// TranslateExpression only produces SQL text for the chosen dialect. It does not open
			// the connection.
			string sql = SqlExpressionParser.TranslateExpression(
				customers.Where(c => c.City == city).Select(c => c.ContactName).Expression, new SQLiteSyntaxHelper());

			Assert.Contains("WHERE (t0.City = @p0)", sql);
			// The value goes in as parameter @p0, so the literal never appears in the text.
			Assert.DoesNotContain("London", sql);
		}

		[Fact]
		public void JoinedTablesGetTheirOwnAliases()
		{
			string sql = SqlExpressionParser.TranslateExpression(
				customers.Join(orders, c => c.CustomerID, o => o.CustomerID, (c, o) => new { c.City, o.OrderID }).Expression,
				new SQLiteSyntaxHelper());

			// The two sides of the join are aliased t1 and t2. The double space after SELECT is
			// part of the emitted text.
			Assert.Contains("SELECT  t1.City, t2.OrderID", sql);
			Assert.Contains("ON t1.CustomerID = t2.CustomerID", sql);
		}

		[Fact]
		public void EachDialectGetsItsOwnSql()
		{
			string prefix = "Ge";
			System.Linq.Expressions.Expression query = customers.Where(c => c.Country.Substring(0, 2) == prefix).Expression;

			// The compared value is @p0, the length is @p1 and the zero-based start is @p2. Adding
			// 1 gives SQL's one-based start. Only the function name differs between the two
			// dialects.
			Assert.Contains("(SUBSTR(t0.Country, @p2 + 1, @p1) = @p0)", SqlExpressionParser.TranslateExpression(query, new SQLiteSyntaxHelper()));
			Assert.Contains("(Mid(t0.Country, @p2 + 1, @p1) = @p0)", SqlExpressionParser.TranslateExpression(query, new AccessSyntaxHelper()));
		}

		[Fact]
		public void ValuesOfAProjectionRunInMemoryKeepTheFilterValueBound()
		{
			string country = "Germany";
			string city = "London";
			string who = "Stanley Kubrick";

			// The Substring projection takes the first three letters of each German customer's
			// city, and the Where still uses the bound country.
			Assert.Equal(new[] { "Ber", "Man" }, customers.Where(c => c.Country == country).Select(c => c.City.Substring(0, 3)).ToList());
			Assert.Equal(
				new[] { "Sales Representative Maria Anders", "Sales Representative Hanna Moos" },
				customers.Where(c => c.Country == country).Select(c => c.ContactTitle + " " + c.ContactName).ToList());

			var orderLines =
				from c in customers
				join o in orders on c.CustomerID equals o.CustomerID
				where c.City == city
				select c.ContactName + ":" + o.OrderID.ToString();
			Assert.Equal(
				new[] { "Thomas Hardy:10355", "Thomas Hardy:10953", "Thomas Hardy:11016", "Victoria Ashworth:10289", "Victoria Ashworth:10943" },
				orderLines.ToList().OrderBy(line => line));

			using (NorthwindLinq form = new NorthwindLinq())
			{
				// Reflection reads the form's private favouriteDVDs source.
				IQueryable<FavouriteDVD> favouriteDVDs = (IQueryable<FavouriteDVD>)typeof(NorthwindLinq)
					.GetField("favouriteDVDs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
				Assert.Equal(
					new[] { "ALFKI Paths", "BLAUS A Clo" },
					favouriteDVDs.Where(d => d.Director == who).Select(d => new { d.CustomerID, Title = d.DVDTitle.Substring(0, 5) })
						.ToList().Select(row => row.CustomerID + " " + row.Title));
			}
		}

		[Fact]
		public void DatePartBindsNoValue()
		{
			string cid = "BLAUS";
			int year = 1998;

			// Only two parameters are bound here, and cid lands on @p1 as asserted.
			IQueryable<int> query = orders.Where(o => o.CustomerID == cid && o.OrderDate.Value.Year == year).Select(o => o.OrderID);

			Assert.Equal(new[] { 10956, 11058 }, query.ToList());
			Assert.Contains("(t0.CustomerID = @p1)", SqlExpressionParser.TranslateExpression(query.Expression, new SQLiteSyntaxHelper()));
		}

		[Fact]
		public void SubqueryInAFilterContinuesTheNumbering()
		{
			string country = "Germany";
			int minOrders = 1;

			// One Where joined with && and two chained Wheres must return the same rows. Each uses
			// a Count subquery with its own bound value.
			IQueryable<string> oneWhere = customers.Where(c => c.Country == country && c.Orders.Count() >= minOrders).Select(c => c.CustomerID);
			IQueryable<string> twoWheres = customers.Where(c => c.Country == country).Where(c => c.Orders.Count() >= minOrders).Select(c => c.CustomerID);

			Assert.Equal(new[] { "ALFKI", "BLAUS" }, oneWhere.ToList());
			Assert.Equal(new[] { "ALFKI", "BLAUS" }, twoWheres.ToList());
			// The outer country value keeps the number @p1 alongside the subquery's parameter.
			Assert.Contains("(t0.Country = @p1)", SqlExpressionParser.TranslateExpression(oneWhere.Expression, new SQLiteSyntaxHelper()));
		}

		[Fact]
		public void ValuesOfCallsReplayedInMemoryLeaveTheFilterValueBound()
		{
			string country = "Germany";

			// Take(1) after the projection must still run with the country bound.
			Assert.Equal(new[] { "Berlin" }, customers.Where(c => c.Country == country).Select(c => c.City).Take(1).ToList());
		}

		[Fact]
		public void ACachedQueryRunsInMemoryWithTheValuesOfEachRun()
		{
			// Each call builds the query again with a new captured argument. If a second call
			// reused the first call's value, London would return the same result as Berlin, and a
			// length of 4 would still give two letters.
			Func<string, string> firstInCity = city => customers.First(c => c.City == city).CustomerID;
			Func<int, List<string>> germanCityPrefixes =
				length => customers.Where(c => c.Country == "Germany").Select(c => c.City.Substring(0, length)).ToList();
			Func<int, string> firstOrderCityPrefix =
				length => customers.Join(orders, c => c.CustomerID, o => o.CustomerID, (c, o) => new { o.OrderID, Prefix = c.City.Substring(0, length) })
					.ToList().First(row => row.OrderID == 10643).Prefix;

			Assert.Equal("AROUT", firstInCity("London"));
			Assert.Equal("ALFKI", firstInCity("Berlin"));
			Assert.Equal(new[] { "Be", "Ma" }, germanCityPrefixes(2));
			Assert.Equal(new[] { "Berl", "Mann" }, germanCityPrefixes(4));
			Assert.Equal("Be", firstOrderCityPrefix(2));
			Assert.Equal("Berl", firstOrderCityPrefix(4));
		}

		[Fact]
		public void SetOperationsKeepTheirOperandsAndTheCallsOverThem()
		{
			IQueryable<Customer> uk = customers.Where(c => c.Country == "UK");
			IQueryable<Customer> brazil = customers.Where(c => c.Country == "Brazil");

			// Union drops duplicates, so merging the UK customers with all customers still gives
			// twelve.
			Assert.Equal(12, uk.Union(customers).ToList().Count);
			Assert.Equal(
				new[] { "AROUT", "BSBEV", "COMMI", "RICAR" },
				uk.Union(brazil, EqualityComparer<Customer>.Default).ToList().Select(c => c.CustomerID));
			// The Where and Select run over the union's rows, so only the London customers from
			// both sides remain.
			Assert.Equal(new[] { "AROUT", "BSBEV" }, uk.Union(brazil).Where(c => c.City == "London").Select(c => c.CustomerID).ToList());
		}

		[Fact]
		public void GroupsOfATableAreOrderedInMemory()
		{
			// The country groups are ordered by key, giving the seven countries in alphabetical
			// order.
			IQueryable<string> countries = customers.GroupBy(c => c.Country).OrderBy(g => g.Key).Select(g => g.Key);

			Assert.Equal(new[] { "Brazil", "France", "Germany", "Mexico", "Spain", "UK", "USA" }, countries.ToList());
		}

		[Fact]
		public void DumpGoesAsDeepAsAsked()
		{
			var ukCustomers =
				from c in customers
				where c.Country == "UK"
				select new { c.CustomerID, OrderIDs = from o in orders where o.CustomerID == c.CustomerID select o.OrderID };

			Assert.Equal(
				new[] { "CustomerID=AROUT    OrderIDs=...", "CustomerID=BSBEV    OrderIDs=..." },
				Output.Lines(Output.Of(() => ObjectDumper.Write(ukCustomers))));
			Assert.Equal(
				new[]
				{
					"CustomerID=AROUT    OrderIDs=...", "OrderIDs:", "    10355", "    10953", "    11016",
					"CustomerID=BSBEV    OrderIDs=...", "OrderIDs:", "    10289", "    10943"
				},
				Output.Lines(Output.Of(() => ObjectDumper.Write(ukCustomers, 1))));
		}
	}
}
