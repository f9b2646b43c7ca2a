/*
 * Tests the call-graph converter end to end. CallGraphBuilder.Main runs on this test assembly, and
 * the SQLite dataset it writes is read back with plain SQL. This checks the table set, the tree of
 * inclusion edges, and the edges and attributes of Fixture.Classify. Other tests check Main's exit
 * codes for a missing input and a missing output folder, the single box shown without arguments,
 * and the benchmark row count. TempFolder, Query and CloseBoxes are shared with the add-in tests.
 * Parallelization is off because CloseBoxes closes every open form in the process, and the add-in
 * tests delete and restore a shared registry key, so concurrent tests would disturb each other.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CallGraphExport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Empty, so that Fixture has a base class in this assembly, which gives the baseclass edge the
    /// graph test looks for.
    /// </summary>
    public class FixtureBase
    {
    }

    public class Helper
    {
        /// <summary>
        /// Read by Classify's case 2, which gives the field-access edge asserted in the graph test.
        /// </summary>
        public static int Factor = 3;

        public static int Twice(int value)
        {
            return value * 2;
        }
    }

    /// <summary>
    /// The method that the converter is tested on: two conditional branches, a three-way switch,
    /// a cast, a throw, a call into Helper and a read of Helper's field.
    /// </summary>
    public class Fixture : FixtureBase
    {
        /// <summary>
        /// Each construct here backs an assertion in MainWritesTheAssemblyGraph. Adding or removing
        /// a branch, cast, throw, call or field read changes the expected complexity of 5, the cast
        /// and throw counts of 1, or the edges to Helper.
        /// </summary>
        public int Classify(object value, int code)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            string text = (string)value;
            switch (code)
            {
                case 0:
                    return text.Length;
                case 1:
                    return Helper.Twice(code);
                case 2:
                    return Helper.Factor;
            }
            return code > 10 ? 1 : 0;
        }
    }

    public class CallGraphBuilderTests
    {
        public static string TempFolder()
        {
            // A new GUID in "N" form, 32 hex digits with no hyphens, gives each call its own
            // folder, so datasets from earlier runs never collide.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs a query with its parameters on the dataset at path and returns each row's columns
        /// as strings.
        /// </summary>
        public static List<string[]> Query(string path, string sql, params object[] values)
        {
            List<string[]> rows = new List<string[]>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        // Parameters have no name and bind to the ? placeholders in the order
                        // given.
                        command.Parameters.Add(new SQLiteParameter(null, value));
                    }
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string[] row = new string[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                // Every column becomes a string, so assertions compare text; a nid
                                // of 100 is read as "100".
                                row[i] = Convert.ToString(reader.GetValue(i));
                            }
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        private static string NodeId(string path, string key, string value)
        {
            // Takes the first matching row. With no match, the list indexer throws, which fails
            // the test.
            return Query(path, "SELECT nid FROM nodeattrs WHERE key = ? AND value = ?", key, value)[0][0];
        }

        private static string Attribute(string path, string nid, string key)
        {
            return Query(path, "SELECT value FROM nodeattrs WHERE nid = ? AND key = ?", nid, key)[0][0];
        }

        private static string EdgeType(string path, string from, string to)
        {
            List<string[]> rows = Query(path, "SELECT a.value FROM edges e JOIN edgeattrs a ON a.eid = e.eid"
                + " WHERE a.key = 'type' AND e.fromnid = ? AND e.tonid = ?", from, to);
            // Gives null when there is no edge and also when there are several, so a duplicated
            // edge fails the comparison too.
            return rows.Count == 1 ? rows[0][0] : null;
        }

        [Fact]
        public void MainWritesTheAssemblyGraph()
        {
            string db = Path.Combine(TempFolder(), "tests.db");
            // The converter reads this test assembly itself, so Fixture, FixtureBase and Helper
            // appear in the dataset.
            Assert.Equal(0, CallGraphBuilder.Main(new string[] { typeof(Fixture).Assembly.Location, db }));

            Assert.Equal(new[] { "edgeattrs", "edges", "nodeattrs" },
                Query(db, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").ConvertAll(r => r[0]));
            // Node 100 is the root and carries the dataset's name.
            Assert.Equal("NorviRo dataset", Attribute(db, "100", "name"));
            // Breadth-first from 100: every node but the root has one inclusion edge from its
            // parent, and the parents' ids rise with their children's.
            List<string[]> nodes = Query(db, "SELECT DISTINCT nid FROM nodeattrs ORDER BY nid");
            List<string[]> inclusions = Query(db, "SELECT e.fromnid, e.tonid FROM edges e JOIN edgeattrs a"
                + " ON a.eid = e.eid WHERE a.value = 'inclusion' ORDER BY e.tonid");
            Assert.Equal(nodes.Count - 1, inclusions.Count);
            for (int i = 0; i < inclusions.Count; i++)
            {
                // Example: the rows (100,101), (100,102), (101,103) pass. Their target ids run
                // 101, 102, 103, each source is below its target, and the sources never decrease.
                Assert.Equal(101 + i, int.Parse(inclusions[i][1]));
                Assert.True(int.Parse(inclusions[i][0]) < 101 + i);
                Assert.True(i == 0 || int.Parse(inclusions[i - 1][0]) <= int.Parse(inclusions[i][0]));
            }

            string fixture = NodeId(db, "fullname", "Tests.Fixture");
            string fixtureBase = NodeId(db, "fullname", "Tests.FixtureBase");
            string helper = NodeId(db, "fullname", "Tests.Helper");
            string classify = NodeId(db, "name", "Classify(Object,Int32)");
            Assert.Equal("Fixture", Attribute(db, fixture, "name"));
            Assert.Equal("baseclass", EdgeType(db, fixture, fixtureBase));
            Assert.Equal("call", EdgeType(db, classify, NodeId(db, "name", "Twice(Int32)")));
            Assert.Equal("fieldacccess", EdgeType(db, classify, NodeId(db, "name", "Factor")));
            // A uses_type edge links the method to the Helper type, besides the edges to Helper's
            // members.
            Assert.Equal("uses_type", EdgeType(db, classify, helper));
            Assert.Equal("5", Attribute(db, classify, "complexity"));
            Assert.Equal("1", Attribute(db, classify, "castclasscount"));
            Assert.Equal("1", Attribute(db, classify, "throwcount"));
        }

        [Fact]
        public void MainReportsEachFailureByItsExitCode()
        {
            string folder = TempFolder();
            // Exit code 1 means the input assembly is missing; 2 means the output database's
            // folder does not exist.
            Assert.Equal(1, CallGraphBuilder.Main(new string[] { Path.Combine(folder, "missing.dll"), Path.Combine(folder, "a.db") }));
            Assert.Equal(2, CallGraphBuilder.Main(new string[] { typeof(Fixture).Assembly.Location, Path.Combine(folder, "missing", "a.db") }));
        }

        [Fact]
        public void MainWithoutArgumentsShowsTheCopyrightBox()
        {
            List<string> boxes = new List<string>();
            // The timer must live on this thread, because its ticks reach the code only through
            // the message loop of the modal box that Main is blocked in.
            using (Timer timer = CloseBoxes(boxes))
            {
                Assert.Equal(0, CallGraphBuilder.Main(new string[0]));
            }
            // Exactly one form was open and closed while Main ran.
            Assert.Single(boxes);
        }

        /// <summary>
        /// Starts a timer on this thread that closes every open form and adds its title to
        /// titles, so that modal message boxes shown by the code under test return.
        /// </summary>
        public static Timer CloseBoxes(List<string> titles)
        {
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // The forms are copied into a list first, because closing a form removes it from
                // Application.OpenForms while the loop is enumerating it.
                foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    titles.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void BenchmarkRowsFillTheNewDatabase()
        {
            string db = Path.Combine(TempFolder(), "bench.db");
            CallGraphBuilder builder = new CallGraphBuilder();
            builder.CreateDatabase(db);
            builder.InsertBenchmarkRows();
            builder.Connection.Close();
            // The benchmark inserts 100000 attribute rows into the new database.
            Assert.Equal("100000", Query(db, "SELECT COUNT(*) FROM nodeattrs")[0][0]);
        }
    }
}
