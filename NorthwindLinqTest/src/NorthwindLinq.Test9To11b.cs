/*
 * Runs LINQ queries over the form's orders and customers members and prints each result with
 * ObjectDumper.Write at depth 3. Test9 joins orders to customers, totals each contact's order-line
 * revenue and buckets the totals into bands 5000 wide. Test10, Test11a and Test11b filter
 * customers by string tests on City or Country, sort by city and materialize the rows with ToList
 * before dumping.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using NorthwindLinqTest;
using LinqToSql;

namespace NorthwindLinqTest
{
    public partial class NorthwindLinq : Form
    {
        //Join
        public void Test9()
        {
            // Each order's revenue is the sum of UnitPrice times Quantity over its details. Rows
            // are grouped by ContactName, so two customers sharing a name merge into one entry
            // whose Country and City come from the group's first row.
            var customerRevenues = orders
                            .Join(
                              customers,
                              o => o.CustomerID, c => c.CustomerID,
                              (o, c) => new { o, c })
                            .OrderBy(
                              distilled => distilled.c.ContactName)
                            .Select(combined =>
                                 new
                                 {
                                    Name = combined.c.ContactName,
                                    Country = combined.c.Country,
                                    City = combined.c.City,
                                    Revenue = combined.o.OrderDetails.Sum(
                                      p => p.UnitPrice * p.Quantity)
                                 })
                            .GroupBy(o => o.Name)
                            .Select(g => new
                                         {
                                            CustomerName = 
                                                g.Key,
                                            Country = g.Select(a => a.Country).First(),
                                            City = g.Select(b => b.City).First(),
                                            TotalRevenue = g.Sum(o => o.Revenue)
                                         })
                            .OrderBy(d => d.TotalRevenue);

            // The cast truncates before the integer division, so a total of 12,345 gives 12345 /
            // 5000 = 2 and band 2 covers 10,000 up to 14,999.
            Func<decimal, int> getRevenueGroup = revenue => 
                (int)revenue / 5000;

            var revenueKeys =
               from c in customerRevenues
               group c by getRevenueGroup(c.TotalRevenue) into revenues
               select new
               {
                  Key = revenues.Key,
                  revenues
               };

            // Depth 3 lets the dump descend from each band key into the customers grouped under
            // it.
            ObjectDumper.Write(revenueKeys.OrderBy(
              revenueKey => revenueKey.Key), 3);
        }

        public void Test10()
        {
            // A city such as "Paris" passes through the "ri" test, whatever its country.
            var queryStrings =
                from c in customers.OrderBy(
                  c => c.City)
                where c.City.Contains("ri") || c.Country.EndsWith("o")
                select new { c.Country, c.City, c.ContactName };

            // ToList runs the query here, so the dump walks a fixed list.
            var resultSets =
                queryStrings.ToList();

            ObjectDumper.Write(resultSets, 3);
        }

        public void Test11a()
        {
            var queryStrings =
                from c in customers.OrderBy(c => c.City)
                where c.Country.Substring(0, 3) == "Ge"
                select new { c.Country, c.City, c.ContactName };

            var resultSets =
                queryStrings.ToList();

            ObjectDumper.Write(resultSets, 3);
        }

        public void Test11b()
        {
            var queryStrings =
                from c in customers.OrderBy(
                  c => c.City)
                where c.Country.Substring(1, 2) == "Ge"
                select new { c.Country, c.City, c.ContactName };

            var resultSets =
                queryStrings.ToList();

            ObjectDumper.Write(resultSets, 3);
        }

    }
}
