/*
 * Builds LINQ queries over the form's categories, customers, orders, employees and products
 * collections, one query per method. The Test methods hand their results to ObjectDumper.Write.
 * The Linq methods only enumerate theirs in empty loops, so those queries run but produce no
 * output. Queries are deferred until Write or foreach consumes them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using LinqToSql;

namespace NorthwindLinqTest {
	public partial class NorthwindLinq : Form {
		//--------------------------------------------

        public void Test37()
        {
            // A category matches when at least one of its products has both more than 100 units in
            // stock and a reorder level above 20.
            var q =
                from c in categories
                where c.Products.Where(p => p.UnitsInStock > 100).Any(r => r.ReorderLevel > 20)
                select c.CategoryName;

            ObjectDumper.Write(q);
        }
        
        public void Test38()
        {
            // The join yields one row per qualifying order, yet OrderCount counts all of the
            // customer's orders, not only those after the cutoff date.
            var q = from d in customers
                    where d.City == "London"
                    join o in orders.Where(p => p.OrderDate > new DateTime(1998, 3, 1)) on d.CustomerID equals o.CustomerID
                    select new { d.CompanyName, d.ContactName, OrderCount = d.Orders.Count() };

            // Distinct collapses the per-order duplicates, since anonymous-type instances compare
            // by their property values.
            ObjectDumper.Write(q.Distinct());
        }

        public void Test39()
        {
            // Union needs both sides to share one anonymous type, hence LastName is renamed to
            // ContactName; Union also drops duplicate names.
            var q = (from d in customers
                     where d.City == "London"
                     select new { d.ContactName }
                    ).Union
                    (from f in employees
                     where f.City == "London"
                     select new { ContactName = f.LastName }
                    );

            ObjectDumper.Write(q);
        }

        public void Test40()
        {
            // The two city filters cannot overlap, so this returns London and Berlin customers
            // together.
            var q = (from d in customers
                     where d.City == "London"
                     select d
                    ).Union
                    (from d in customers
                     where d.City == "Berlin"
                     select d
                    );

            ObjectDumper.Write(q);
        }

        //--------------------------------------------
        public void Linq2()
        {
            var q =
                from p in products
                where p.UnitsInStock == 0
                select p;

            // The empty loop exists only to force the query to execute.
            foreach(var v in q) {

            }
        }

        //--------------------------------------------
        public void Linq3() {
            var q =
                from p in products
                where p.UnitsInStock > 0
                && p.UnitPrice > 3.00M
                select p;

            foreach(var v in q) {

            }
        }

        //--------------------------------------------
        public void Linq7() {
            var q =
                from p in products
                select p.ProductName;

            foreach(var v in q) {

            }
        }

        //--------------------------------------------
        public void Linq11() {
            // Price renames UnitPrice in the projected anonymous type.
            var q =
                from p in products
                select new { p.ProductName, p.CategoryID, Price = p.UnitPrice };

            foreach(var v in q) {

            }
        }

        //--------------------------------------------
    }
}
