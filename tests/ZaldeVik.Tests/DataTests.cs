/*
 * Starts a Python TDS server from the stubs folder, loaded with src/U341_Install.sql, and waits
 * until it reports that it is listening. xUnit then shares that one TdsServer across every
 * DataTests test through IClassFixture and kills it when they finish. Each test gets a new
 * DataTests instance, and its constructor empties the three tables first. Exec opens a fresh
 * connection from App.config's ConnectionString on each call. Tests insert rows directly with Exec
 * and then check what Data returns.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZaldeVik.Tests
{
	/// <summary>Starts stubs/tds_server.py on the port that this project's App.config names.</summary>
	public class TdsServer : IDisposable
	{
		private Process server;

		public TdsServer()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// Climbs parent folders from the test binary's folder until one holds "stubs".
			// Trimming '/' makes GetDirectoryName return the parent rather than the same folder.
			// The loop has no other exit.
			while(!Directory.Exists(Path.Combine(root, "stubs")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			ProcessStartInfo start = new ProcessStartInfo("python3", "stubs/tds_server.py 14330 src/U341_Install.sql");
			start.WorkingDirectory = root;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			server = Process.Start(start);
			// ReadLine blocks until the server prints its first line, so no test connects before
			// the port is open.
			Assert.StartsWith("listening", server.StandardOutput.ReadLine());
		}

		public void Dispose()
		{
			server.Kill();
		}
	}

	public class DataTests : IClassFixture<TdsServer>
	{
		public DataTests(TdsServer server)
		{
			// Runs before every test, so rows from one test never reach the next.
			Exec("DELETE FROM Inst_InstallDest");
			Exec("DELETE FROM Inst_DestServers");
			Exec("DELETE FROM Inst_InstallRequest");
		}

		/// <summary>Runs sql with values bound as @p0, @p1...; returns the first column of the first row.</summary>
		static object Exec(string sql, params object[] values)
		{
			using(SqlConnection connection = new SqlConnection(ConfigurationManager.AppSettings["ConnectionString"]))
			{
				connection.Open();
				SqlCommand command = new SqlCommand(sql, connection);
				for(int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				// ExecuteScalar gives null for INSERT and DELETE. It gives a boxed int for
				// COUNT(*).
				return command.ExecuteScalar();
			}
		}

		[Fact]
		public void DestinationsAreKeyedInReadOrder()
		{
			Exec("INSERT INTO Inst_InstallDest VALUES (@p0, @p1)", 10, "Prod");
			Exec("INSERT INTO Inst_InstallDest VALUES (@p0, @p1)", 5, "Test");
			// Keys are the read position, not the ID: the rows for 10 and then 5 become keys 0 and
			// 1.
			Hashtable dests = new Data().GetDests();
			Assert.Equal(2, dests.Count);
			Assert.Equal(10, ((ServersData) dests[0]).ID);
			Assert.Equal("Prod", ((ServersData) dests[0]).Name);
			Assert.Equal(5, ((ServersData) dests[1]).ID);
		}

		[Fact]
		public void ServersOfOneDestinationComeBackTrimmed()
		{
			Exec("INSERT INTO Inst_DestServers VALUES (@p0, @p1)", 10, "web1      ");
			Exec("INSERT INTO Inst_DestServers VALUES (@p0, @p1)", 20, "other");
			Exec("INSERT INTO Inst_DestServers VALUES (@p0, @p1)", 10, "web2 ");
			// Only the two rows for destination 10 are expected, in insert order, with their
			// trailing spaces gone.
			Assert.Equal(new object[] { "web1", "web2" }, new Data().GetDestServers(10).ToArray());
		}

		[Fact]
		public void ActionIsValidOnlyWhenAllThreeMatch()
		{
			Exec("INSERT INTO Inst_InstallRequest VALUES (@p0, @p1, @p2)", "G1", "341", 10);
			Data data = new Data();
			Assert.True(data.IsActionValid("G1", "341", 10));
			Assert.False(data.IsActionValid("G2", "341", 10));
			Assert.False(data.IsActionValid("G1", "342", 10));
			Assert.False(data.IsActionValid("G1", "341", 11));
		}

		[Fact]
		public void DelInstallDataRemovesEveryRowOfItsGuid()
		{
			Exec("INSERT INTO Inst_InstallRequest VALUES (@p0, @p1, @p2)", "G1", "341", 10);
			Exec("INSERT INTO Inst_InstallRequest VALUES (@p0, @p1, @p2)", "G1", "342", 20);
			Exec("INSERT INTO Inst_InstallRequest VALUES (@p0, @p1, @p2)", "G2", "343", 10);
			new Data().DelInstallData("G1");
			// The second delete finds nothing for G1 and must not throw.
			new Data().DelInstallData("G1");
			Assert.Equal(0, Exec("SELECT COUNT(*) FROM Inst_InstallRequest WHERE IR_REQ_ID = @p0", "G1"));
			Assert.Equal(1, Exec("SELECT COUNT(*) FROM Inst_InstallRequest WHERE IR_REQ_ID = @p0", "G2"));
		}
	}
}
