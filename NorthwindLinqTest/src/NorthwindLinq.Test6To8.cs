/*
 * Runs three sample queries, each materialized by ToList and printed with ObjectDumper: customers
 * joined to orders after a date, products with their category names looked up by subquery, and US
 * customers grouped by city.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using LinqToSql;

namespace NorthwindLinqTest
{
	public partial class NorthwindLinq : Form
	{
		public void Test6()
		{
			// The invariant culture reads "4/1/1998" as April 1, also under day-first cultures.
			var cutoffDate = DateTime.Parse("4/1/1998", CultureInfo.InvariantCulture);

			// Each customer is paired with the orders whose CustomerID matches; the later orderby
			// on OrderDate becomes the primary sort key.
			var query = from c in customers
						orderby c.ContactName
						from o in orders
						orderby o.OrderDate
						where c.CustomerID == o.CustomerID && o.OrderDate > cutoffDate
			            select new {Name = c.ContactName, o.OrderDate};
			var r = query.ToList();

			ObjectDumper.Write(r, 3);
		}

		public void Test7()
		{
			var query = from product in products
						orderby product.ProductName
						select new
						{
							ProductID = product.ProductID,
							ProductName = product.ProductName,
							ProductCategory =
								(from category in categories
								 where category.CategoryID == product.CategoryID
								 select category.CategoryName).First()
						};
			var r = query.ToList();

			ObjectDumper.Write(r, 3);
		}

		public void Test8()
		{
			// The into clause continues the query over the projected City and ContactName pairs,
			// so grouping yields one group per US city.
			var query = from c in customers
						orderby c.City
						where c.Country == "USA"
						select new
						{
							c.City,
							c.ContactName
						}
							into customerLite
						group customerLite by customerLite.City;

			var r = query.ToList();
			ObjectDumper.Write(r, 3);
		}
	}
}
