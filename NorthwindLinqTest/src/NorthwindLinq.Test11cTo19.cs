/*
 * Runs LINQ query demos over the form's customers, products and orders sources, each filtering or
 * projecting rows and handing the result to ObjectDumper.Write for output. The methods are
 * independent and share only those sources, so they can be called in any order. Some materialize
 * the query with ToList before writing, while others pass the deferred query, which then runs as
 * it is written out.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data.Linq;
using LinqToSql;

namespace NorthwindLinqTest
{
  public partial class NorthwindLinq : Form
  {
    public void Test11c()
    {
      // Ordering comes before the filter here, so the whole sequence is sorted by City and then
      // reduced to countries whose first two characters are "Ge".
      var result = from c in customers
                   orderby c.City
                   where c.Country.Substring(0, 2) == "Ge"
                   select new
                   {
                       Country = c.Country,
                       City = c.City,
                       ContactName = c.ContactName
                   };

      ObjectDumper.Write(result.ToList(), 3);
    }

    public void Test12()
    {
      var result = from c in customers
                   orderby c.City
                   select new
                   {
                       // Upper-cases the country and lower-cases the city in the projection only.
                       Country = c.Country.ToUpper(),
                       City = c.City.ToLower(),
                       Name = c.ContactName
                   };

      ObjectDumper.Write(result.ToList(), 3);
    }

    public void Test13()
    {
      // Keeps only products with more than 50 order lines and sums Quantity times UnitPrice over
      // those lines as the revenue.
      var result = from p in products
                   where p.OrderDetails.Count() > 50
                   orderby p.ProductName
                   select new
                   {
                       Name = p.ProductName,
                       Revenue = p.OrderDetails.Sum(o => o.Quantity  * o.UnitPrice)
                   };

      ObjectDumper.Write(result.ToList(), 3);
    }

    public void Test14()
    {
      // The parsed date's Year is 1997 whether the string is read month-first or day-first, so
      // this keeps orders from 1998 onward whose customer ID starts with "B". It reads .Value of
      // the nullable OrderDate.
      var result = from order in orders
                   where order.OrderDate.Value.Year > DateTime.Parse("1/1/1997").Year &&
                                  order.CustomerID.StartsWith("B")
                   select new
                   {
                       CustomerID = order.CustomerID,
                       OrderID = order.OrderID,
                       OrderDate = order.OrderDate
                   };

      ObjectDumper.Write(result);
    }

    public void Test15()
    {
      var city = "London";
      var result = from c in customers
                   select new
                   {
                       Name = c.ContactName,
                       Location = new
                                        {
                                            City = c.City,
                                            Country = c.Country,
                                            Revenues = new
                                                           {
                                                               Revenue = c.Orders.Sum(o => o.OrderDetails.Sum(p => p.UnitPrice * p.Quantity))
                                                           }
                                        }
                   };

      // Reassignment compiles because the filter selects the same anonymous type. It composes a
      // where over the nested Location, so each row's City or Country decides inclusion.
      result = from v in result
               where v.Location.City == city ||
                     v.Location.Country == "Brazil"
               select v;

      ObjectDumper.Write(result, 3);
    }

    public void Test17()
    {
      // Distinct collapses repeated category IDs, and ToList runs the query once before writing.
      var result = (from p in products select p.CategoryID).Distinct();
      var list = result.ToList();

      ObjectDumper.Write(list, 3);
    }

    public void Test18()
    {
      // First returns the earliest matching product and throws if every product is named "Chai".
      var result = (from p in products
                    where p.ProductName != "Chai" select p).First();

      ObjectDumper.Write(result);
    }

    public void Test19()
    {
      // Keeps customers whose contact name is longer than 20 characters. The query runs only when
      // it is written out.
      var result = from c in customers where c.ContactName.Length > 20 select c;

      ObjectDumper.Write(result);
    }
  }
}
