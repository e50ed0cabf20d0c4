/*
 * Runs the form's sample methods with the console captured and checks the lines they dump. Samples
 * finds every public parameterless method declared on NorthwindLinq whose name starts with Test or
 * Linq, and feeds the names to a theory. The remaining facts pick single samples and compare the
 * exact dump lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NorthwindLinqTest.Tests
{
	/// <summary>
	/// The form's sample queries, run as the form runs them over the shipped databases.
	/// </summary>
	public class SampleTests
	{
		public static IEnumerable<object[]> Samples()
		{
			// The DeclaringType check leaves out public methods inherited from Form.
			return typeof(NorthwindLinq).GetMethods()
				.Where(method => method.DeclaringType == typeof(NorthwindLinq) && method.GetParameters().Length == 0
					&& (method.Name.StartsWith("Test") || method.Name.StartsWith("Linq")))
				.Select(method => new object[] { method.Name });
		}

		[Theory]
		[MemberData(nameof(Samples))]
		public void EverySampleRunsToItsEnd(string sample)
		{
			// This only checks that the sample finishes. An exception thrown inside is wrapped by
			// Invoke and fails the test.
			Output.OfSample(form => typeof(NorthwindLinq).GetMethod(sample).Invoke(form, null));
		}

		[Fact]
		public void TestButtonListsTheCategoriesWithADiscontinuedProduct()
		{
			string output;
			using (NorthwindLinq form = new NorthwindLinq())
			{
				// PerformClick does nothing unless the button can be selected, and it can't be
				// until the form is visible.
				form.Show();
				// Single throws unless exactly one button is labelled Test.
				Button test = form.Controls.OfType<Button>().Single(button => button.Text == "Test");
				output = Output.Of(test.PerformClick);
			}

			Assert.Equal(new[] { "Condiments", "Meat/Poultry" }, Output.Lines(output));
		}

		[Fact]
		public void Test22ReadsTheFavouriteDvdFromTheAccessDatabase()
		{
			string output = Output.OfSample(form => form.Test22());

			// Test22 reads a favourite DVD through the OleDb connection.
			Assert.StartsWith("CustomerID=ALFKI    ContactName=Maria Anders", output);
			Assert.Contains("Movie=Paths of Glory    Director=Stanley Kubrick", output);
			Assert.Contains("A Clockwork Orange", output);
		}

		[Fact]
		public void FilterAndProjection()
		{
			// Test10 keeps cities that contain "ri" or countries that end in "o", sorted by city:
			// Madrid, Mexico D.F., Paris.
			Assert.Equal(
				new[]
				{
					"Country=Spain    City=Madrid    ContactName=Diego Roel",
					"Country=Mexico    City=Mexico D.F.    ContactName=Ana Trujillo",
					"Country=France    City=Paris    ContactName=Marie Bertrand"
				},
				Output.Lines(Output.OfSample(form => form.Test10())));
		}

		[Fact]
		public void JoinAndCrossJoin()
		{
			Assert.Equal(
				new[]
				{
					"Name=Ana Trujillo    CustomerID=ANATR    OrderDate=03/04/1998 00:00:00",
					"Name=Maria Anders    CustomerID=ALFKI    OrderDate=04/09/1998 00:00:00",
					"Name=Maria Anders    CustomerID=ALFKI    OrderDate=03/16/1998 00:00:00",
					"Name=Thomas Hardy    CustomerID=AROUT    OrderDate=04/10/1998 00:00:00",
					"Name=Thomas Hardy    CustomerID=AROUT    OrderDate=03/16/1998 00:00:00"
				},
				Output.Lines(Output.OfSample(form => form.Test2())));

			// The cross join yields four lines, all for Maria Anders.
			string[] crossJoin = Output.Lines(Output.OfSample(form => form.Test20()));
			Assert.Equal(4, crossJoin.Length);
			Assert.All(crossJoin, line => Assert.StartsWith("ContactName=Maria Anders", line));
		}

		[Fact]
		public void NestedAndCorrelatedSubqueriesWithAggregates()
		{
			string[] orderCounts = Output.Lines(Output.OfSample(form => form.Test23()));
			Assert.Contains("CustomerID=ALFKI    OrderCount=4", orderCounts);
			Assert.Contains("CustomerID=FISSA    OrderCount=0", orderCounts);
			Assert.Contains("CustomerID=SAVEA    OrderCount=60", orderCounts);

			// The average is a decimal, so it prints with full decimal precision.
			Assert.Contains(
				"        TotalRevenue=2882.75    AverageRevenue=638.79166666666666666666666667",
				Output.Lines(Output.OfSample(form => form.Test1())));

			Assert.Contains(
				"ProductID=17    ProductName=Alice Mutton    ProductCategory=Meat/Poultry",
				Output.Lines(Output.OfSample(form => form.Test7())));
		}

		[Fact]
		public void AnyAndAll()
		{
			Assert.Equal(
				new[] { "CustomerID=FISSA    ContactName=Diego Roel", "CustomerID=PARIS    ContactName=Marie Bertrand" },
				Output.Lines(Output.OfSample(form => form.Test26())));

			// Eleven customers pass the All test, and AROUT is not among them.
			string[] allShippedHome = Output.Lines(Output.OfSample(form => form.Test36()));
			Assert.Equal(11, allShippedHome.Length);
			Assert.DoesNotContain("CustomerID=AROUT    ContactName=Thomas Hardy", allShippedHome);
		}

		[Fact]
		public void GroupingInMemory()
		{
			string[] bands = Output.Lines(Output.OfSample(form => form.Test9()));

			// Bands are dumped in key order, so the highest band, 2, comes last. Its header is
			// third from the end, then a label line, then its single customer. 14782 / 5000 gives
			// 2.
			Assert.Equal("Key=2    revenues=...", bands[bands.Length - 3]);
			Assert.Equal("    CustomerName=Jose Pavarotti    Country=USA    City=Boise    TotalRevenue=14782", bands.Last());
		}

		[Fact]
		public void DistinctAndSetOperations()
		{
			// Distinct's output comes in the order returned, not sorted.
			Assert.Equal(new[] { "1", "2", "6", "4" }, Output.Lines(Output.OfSample(form => form.Test17())));

			Assert.Equal(
				new[] { "Buchanan", "Dodsworth", "King", "Suyama", "Thomas Hardy", "Victoria Ashworth" },
				Output.Lines(Output.OfSample(form => form.Test39())).Select(line => line.Substring("ContactName=".Length)));
		}

		[Fact]
		public void UnionNumbersBothSidesApart()
		{
			// Characters 12 to 16 of each line are the five-letter ID after "CustomerID=".
			Assert.Equal(
				new[] { "ALFKI", "AROUT", "BSBEV" },
				Output.Lines(Output.OfSample(form => form.Test40())).Select(line => line.Substring("CustomerID=".Length, 5)));
		}

		[Fact]
		public void ComparisonWithNullIsNull()
		{
			// Only employees whose ReportsTo is null are listed, because comparing with null gives
			// no match.
			Assert.Equal(
				new[] { "EmployeeID=2    LastName=Fuller    City=Tacoma    ReportsTo=null", "EmployeeID=9    LastName=Dodsworth    City=London    ReportsTo=null" },
				Output.Lines(Output.OfSample(form => form.Test29())));
		}

		[Fact]
		public void LaterOrderByLeads()
		{
			// OrderDate leads the sort, so dates run newest first across both contacts.
			Assert.Equal(
				new[]
				{
					"ContactName=Karl Jablonski    OrderDate=05/01/1998 00:00:00",
					"ContactName=John Steel    OrderDate=05/22/1997 00:00:00",
					"ContactName=John Steel    OrderDate=03/21/1997 00:00:00",
					"ContactName=Karl Jablonski    OrderDate=07/31/1996 00:00:00"
				},
				Output.Lines(Output.OfSample(form => form.Test4())));
		}

		[Fact]
		public void DatePartInProjection()
		{
			// The order year is projected as an integer alongside each ID.
			Assert.Equal(
				new[]
				{
					"CustomerID=BSBEV    OrderID=10943    Year=1998",
					"CustomerID=BLAUS    OrderID=10956    Year=1998",
					"CustomerID=BLAUS    OrderID=11058    Year=1998"
				},
				Output.Lines(Output.OfSample(form => form.Test30())));
		}
	}
}
