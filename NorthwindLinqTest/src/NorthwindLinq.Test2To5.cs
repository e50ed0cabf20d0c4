/*
 * Four query methods on the form each build a LINQ query over the shared customers and orders
 * collections, run it with ToList, and print the rows with ObjectDumper.Write at depth 3. They
 * only read those two collections, so they can be called in any order.
 */
using System;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Windows.Forms;
using LinqToSql;

namespace NorthwindLinqTest
{
    public partial class NorthwindLinq : Form
    {

        public void Test2()
        {
            // The filter uses a strict greater-than, so orders dated exactly at midnight on this
            // date are left out.
            DateTime cutoffDate = new DateTime(1998, 1, 1);
            // The join is an inner join, giving one row per matching order, so customers without
            // qualifying orders do not appear. Rows sort by contact name, then newest order first.
            var orderList =
                from c in customers
                join o in orders on
                    c.CustomerID equals o.CustomerID
                where
                    c.CustomerID.StartsWith("A") && o.OrderDate > cutoffDate
                orderby
                    c.ContactName, o.OrderDate descending
                select new
                {
                    Name = c.ContactName,
                    c.CustomerID,
                    o.OrderDate
                };
            // The query is deferred until this ToList call, which runs it once.
            var res2 = orderList.ToList();
            ObjectDumper.Write(res2, 3);
        }

        public void Test3()
        {
            // The test is strictly greater, so a customer with exactly 20 orders is excluded.
            int orderCutoff = 20;
            var customerOrders =
                from c in customers
                where c.Orders.Count() > orderCutoff
                orderby c.CustomerID
                select new
                {
                    c.CustomerID,
                    Name = c.ContactName,
                    OrderCount = c.Orders.Count(),
                    SumFreight = c.Orders.Sum(o => o.Freight)
                };
            var res3 = customerOrders.ToList();
            ObjectDumper.Write(res3, 3);
        }

        public void Test4()
        {
            var country = "USA";
            var region = "WA";

            // The second orderby starts a new sort after the join instead of adding a ThenBy, so
            // CustomerID is not a declared secondary key.
            var customerOrders =
                from c in customers
                where
                c.Country == country && c.Region == region
                orderby c.CustomerID
                join o in orders on
                    c.CustomerID equals o.CustomerID
                orderby o.OrderDate descending
                select new
                {
                    c.ContactName,
                    o.OrderDate,
                };
            var res4 = customerOrders.ToList();
            ObjectDumper.Write(res4, 3);
        }

        public void Test5()
        {
            var country = "UK";

            var customerGroups =
                from c in customers
                orderby c.City, c.ContactName
                where c.Country == country
                select new
                {
                    // Orders is a nested query per customer, so a UK customer with no orders still
                    // appears, with an empty sequence.
                    Name = c.ContactName,
                    Orders =
                        from o in orders
                        orderby o.OrderDate descending, o.RequiredDate descending
                        where o.CustomerID == c.CustomerID
                        select new {
                            o.OrderDate,
                            o.RequiredDate
                        }
                };
            var res5 = customerGroups.ToList();
            // Depth 3 lets the dumper descend into each customer's nested Orders sequence.
            ObjectDumper.Write(res5, 3);
        }

    }
}
