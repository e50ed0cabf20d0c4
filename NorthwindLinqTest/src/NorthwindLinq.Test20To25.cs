/*
 * Sample LINQ queries, run as methods of the form, over the customers, orders, favouriteDVDs and
 * products sources held by the class. Each method builds a query and hands it, or its scalar
 * result, to ObjectDumper.Write; the second argument sets how deep nested members are printed.
 * Query expressions are deferred, so they run only when enumerated, while Count and Sum run at
 * once.
 */
using LinqToSql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace NorthwindLinqTest
{
    public partial class NorthwindLinq : Form
    {
        /// <summary>
        /// Both where clauses must hold, so a pair survives only when it is the same customer and
        /// that customer is ALFKI.
        /// </summary>
        public void Test20()
        {
            // Implicitly Typed Multiple From Clause (Cross Join)
            var crossJoinQuery =
                from c in customers
                from o in orders
                where c.CustomerID == o.CustomerID
                where c.CustomerID == "ALFKI"
                select new
                {
                    c.ContactName,
                    o.OrderDate,
                };

            // Depth 2 lets the dumper go one level into each anonymous row.
            ObjectDumper.Write(crossJoinQuery, 2);
        }

        /// <summary>
        /// DateTime.Parse follows the current culture, but "1/1/1996" reads the same whether the
        /// first number is taken as month or as day.
        /// </summary>
        public void Test21()
        {
            // Multiple From Clause (Explicit Join Sequence)
            var crossJoinQuery =
                from c in customers
                from o in orders
                where c.CustomerID == o.CustomerID
                where o.OrderDate > DateTime.Parse("1/1/1996")
                orderby o.OrderDate descending
                select new
                {
                    ContactName = c.ContactName,
                    OrderDate = o.OrderDate,
                };

            ObjectDumper.Write(crossJoinQuery);
        }

        public void Test22()
        {
            // Sample list of {Director, Movie} pairs
            Dictionary<string, List<string>> directorMovies = new Dictionary<string, List<string>>();
            // Add throws ArgumentException on a repeated key, so each director appears once.
            directorMovies.Add("Stanley Kubrick",
                new List<string>() { "Paths of Glory", "A Clockwork Orange" });
            directorMovies.Add("Alfred Hitchcok",
                new List<string>() { "39 Steps", "The Lady Vanishes" });
            directorMovies.Add("John Frankenheimer",
                new List<string>() { "Ronin" });

            // The inner query keeps only the first matching DVD per customer. Later, its Director
            // string indexes directorMovies, whose indexer throws KeyNotFoundException unless the
            // name equals one of the three keys exactly.
            var joinedQuery =
                from customer in customers
                where customer.CustomerID == "ALFKI"
                select new
                {
                    customer.CustomerID,
                    customer.ContactName,
                    FavoriteDVD =
                        (from favouriteDVD in favouriteDVDs
                         where favouriteDVD.CustomerID == customer.CustomerID
                         select new
                         {
                             Movie = favouriteDVD.DVDTitle,
                             favouriteDVD.Director,
                         })
                        .First()
                };

            // The dictionary lookup has no SQL form, so the outer Select runs in memory.
            var results =
                joinedQuery.AsEnumerable()
                    .Select(info => new
                    {
                        CustomerID = info.CustomerID,
                        ContactName = info.ContactName,
                        FavoriteDVD = new
                        {
                            Key = new
                            {
                                Movie = info.FavoriteDVD.Movie,
                                Director = info.FavoriteDVD.Director,
                            },

                            Value = directorMovies[info.FavoriteDVD.Director]
                                .Select(movies => movies)
                        }
                    })
                    .ToList();

            // Depth 2 prints the nested FavoriteDVD Key and Value.
            ObjectDumper.Write(results, 2);
        }

        public void Test23()
        {
            // Implicitly Typed Multiple OrderBy Clauses
            var crossJoinQuery =
                from c in customers
                orderby c.CustomerID, c.Orders.Count() descending
                select new
                {
                    // The order count is a secondary key and only orders customers that share a
                    // CustomerID.
                    c.CustomerID,
                    OrderCount = c.Orders.Count()
                };

            ObjectDumper.Write(crossJoinQuery);
        }

        public void Test24()
        {
            // return the number of products that are not discontinued

            var q = products.Where(
                (product) => product.Discontinued == false
                ).Count();
            
            // q is already an int, because Count runs at once.
            ObjectDumper.Write(q);
        }

        public void Test25()
        {
            // .Value needs every product's UnitsOnOrder to hold a value before Sum can add them.
            var q = products.Select((product) => product.UnitsOnOrder.Value).Sum();
        }



    }
}
