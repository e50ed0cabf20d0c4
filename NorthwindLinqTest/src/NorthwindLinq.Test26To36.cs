using System;
using System.Linq;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using LinqToSql;

namespace NorthwindLinqTest
{
    public partial class NorthwindLinq : System.Windows.Forms.Form
    {
        /// <summary>
        /// Selects customers with no orders at all. The order date plays no part in this filter.
        /// </summary>
        public void Test26()
        {
            
              //I want quick web access to our customers (Name and Phone) who did not 
              //order anything on a particular date. 

            
            var test = from customer in customers
                       where customer.Orders.Any() == false
                       select new
                       {
                           customer.CustomerID,
                           customer.ContactName
                       };
            
            // ObjectDumper writes each projected row to the console.
            LinqToSql.ObjectDumper.Write(test);
        
        }

        public void Test27()
        {

            
              //Show me a view that sorts contact name by title (list the title first), 
              //but shows those with no title last.
            

            
            var test = from customer in customers
                       select new
                       {
                           // ContactTitle and ContactName are joined with one space between them.
                           // No ordering is applied, so rows come back in the order the query
                           // returns them.
                           Name = (customer.ContactTitle + " " + customer.ContactName)
                       };
            
            LinqToSql.ObjectDumper.Write(test);
        
        }

        public void Test28()
        {

            
              //I also need a list of customers and ContactNames who have 
              //the format “{Last-name}, {first-name}” (ie: Smith, Jane). 
            

            
            var test = from customer in customers
                       select new
                       {
                           // IndexOf gives the zero-based position of the first space, or -1 when
                           // the name has none.
                           Name = customer.ContactName,
                           StringPos = customer.ContactName.IndexOf(" ")
                       };

            LinqToSql.ObjectDumper.Write(test);
            
        
        }

        /// <summary>
        /// Only employees with a null ReportsTo are listed, that is, those with no manager
        /// recorded.
        /// </summary>
        public void Test29()
        {

            
              //Can you show me a list of employees by region, where employees in Seattle, WA and Kirkland, WA are considered to be in the “Pacific Northwest”? 
              //For all other regions, the employees assigned to that region should be rolled up to level of the region’s country. 
              //For example, employees in New York, NY, and Miami, FL should be listed as being in the “USA”. 
              //Similarly, employees in London (UK) and Berlin (Germany) should be listed in their respective countries – “UK” and “Germany”. 
              //Employees with no region assigned should be shown in the list at the very bottom.



            var test =  from employee in employees

                        where employee.ReportsTo == null

                        select employee;
            
            LinqToSql.ObjectDumper.Write(test);
        
        }

        /// <summary>
        /// The year test is strictly greater, so an order dated in 1997 gives 1997 &gt; 1997 and is
        /// left out. Only later years pass, and only for customer IDs starting with "B".
        /// </summary>
        public void Test30()
        {

            
              //Create a Linq statement for getting customer ids, order ids, 
              //and order dates of orders from the year 1997 who’s customer had 
              //a contact title that began with “Sales”. (Customer, Order)
            

            var test = from order in orders
                       where order.OrderDate.Value.Year > DateTime.Parse("1/1/1997").Year 
                       && order.CustomerID.StartsWith("B")
                       select new
                       {
                           order.CustomerID,
                           order.OrderID,
                           order.OrderDate.Value.Year
                       };

            LinqToSql.ObjectDumper.Write(test);
            
        
        }

        /// <summary>
        /// An order with no ShippedDate counts as shipped on 1 Jan 1998, so unshipped BLAUS orders
        /// pass the after-1997 test along with those shipped in 1998 or later.
        /// </summary>
        public void Test31()
        {

            
              //Create a Linq IQuerable extension method that uses a parameter, pagesize, to return the data in pages.
            

            var test = from order in orders
                       where order.CustomerID == "BLAUS"
                       && (order.ShippedDate ?? DateTime.Parse("1/1/1998")) > new DateTime(1997, 12, 31)
                       select new
                        {
                            order.CustomerID,
                            order.OrderDate,
                            order.ShippedDate
                        };
                                    
            LinqToSql.ObjectDumper.Write(test);

        
        }

        public void Test32()
        {

            // Keeps customers with at least one order, the complement of Test33.
            var test = from customer in customers
                       where customer.Orders.Any() == true
                       select new
                       {
                           customer.CustomerID,
                           customer.ContactName
                       };

            LinqToSql.ObjectDumper.Write(test);

        }

        public void Test33()
        {

            
            var test = from customer in customers
                       where customer.Orders.Any() == false
                       select new
                       {
                           customer.CustomerID,
                           customer.ContactName
                       };

            LinqToSql.ObjectDumper.Write(test);


        }

        public void Test34()
        {

            // A category is kept when at least one of its products is flagged Discontinued. The
            // inner ProductID projection serves only the existence check.
            var test = from c in categories
                       where (from p in c.Products
                              where p.Discontinued == true
                              select p.ProductID).Any()
                       select c.CategoryName;

            LinqToSql.ObjectDumper.Write(test);

        }

        public void Test35()
        {

            // All is true for an empty sequence, so customers with no orders at all are also
            // returned, next to those whose every order shipped to their own city.
            var test =
                from c in customers
                where c.Orders.All(o => o.ShipCity == c.City)
                select c;

            LinqToSql.ObjectDumper.Write(test);
   
        }

        public void Test36()
        {

            // Select(o => o) passes each order through unchanged, so this filter keeps the same
            // customers as Test35, including those with no orders; only the CustomerID and
            // ContactName columns are projected.
            var test =
                from c in customers
                where c.Orders.Select(o => o).All(o => o.ShipCity == c.City)
                select new { c.CustomerID, c.ContactName };

            LinqToSql.ObjectDumper.Write(test);

        }

    }
}
