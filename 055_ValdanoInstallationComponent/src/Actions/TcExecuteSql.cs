/*
 * Runs SQL against a named SQL Server instance as an installation step, with the statements taken
 * from the child elements of the action's XML element. Execute builds a Windows-authenticated
 * connection string from the expanded Server and Instance attributes, opens one connection and
 * collects every statement before running any. GetAllStatements passes each child to
 * GetSqlStatements. A Query element becomes one statement, and a Script element goes to
 * GetStatementsFromScript, which splits a file into GO-separated batches and follows USE lines to
 * pick the database. InstallItem runs each statement in its own database, and progress is reported
 * in equal shares of Cost.
 */
namespace Valdano.Installation.Component.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;

    using Valdano.Annotations;
    using Valdano.Installation.Component.Interface;
    using Valdano.Installation.Component.Interface.Actions;
    using Valdano.Installation.Component.Interface.Services;
    using Valdano.Installation.Component.Wrappers;
    using Valdano.Installation.Interfaces.Exceptions;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.Installation.Log;

    using SystemWrapper.IO;

    [TcActionAttribute("ExecuteSql")]
    public class TcExecuteSql : TcExecutableAction
    {
        private readonly TiSqlWrapper sqlWrapper;
        /// <summary>
        /// Used only to open Script source files as text.
        /// </summary>
        private readonly IFileWrap fileWrap;

        public TcExecuteSql([NotNull] TiLogger logger, [NotNull] TiPackageInstaller installationController, [CanBeNull] TiStringExpander stringExpander, [NotNull] XElement self, [NotNull] TiSqlWrapper sqlWrapper, [NotNull] IFileWrap fileWrap)
            : base(logger, installationController, stringExpander, self)
        {
            this.sqlWrapper = sqlWrapper;
            this.fileWrap = fileWrap;
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            this.ExecuteSql(progressCallback);
        }

        /// <summary>
        /// Only logs two warnings; nothing done by Execute is undone here, so any restore has to
        /// come from elsewhere in the component.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            base.Logger.Warn("ExecuteSql does not support Rollback! Ensure your component handles backup and restore in case of rollback.");
            base.Logger.Warn("Set Argument Rollback=\"False\" to supress this warning.");
        }

        private void ExecuteSql([NotNull] Action<double, string> progressCallback)
        {
            progressCallback(0, "Updating database");

            // Both attributes are required, and DataSource becomes Server\Instance, e.g. Server
            // dbhost and Instance SQLEXPRESS give dbhost\SQLEXPRESS.
            var serverName = this.GetExpandedAttribute("Server", true);
            var instance = this.GetExpandedAttribute("Instance", true);

            // Uses Windows authentication with a 120-second connect timeout; with pooling off,
            // disposing the connection at the end of the using block closes it rather than
            // returning it to a pool.
            var connectionStringBuilder = new SqlConnectionStringBuilder
                                          {
                                              DataSource = serverName + "\\" + instance,
                                              IntegratedSecurity = true,
                                              ApplicationName = "VALDANO Installation Framework",
                                              ConnectTimeout = 120,
                                              Pooling = false
                                          };

            using (var conn = this.sqlWrapper.OpenConnection(connectionStringBuilder.ConnectionString))
            {
                conn.Open();
                // ToArray forces the lazy script reader, so all elements and script files are read
                // and any configuration error is raised before the first statement runs; it also
                // gives the count for the progress share.
                var stmts = this.GetAllStatements().ToArray();
                // Each statement reports an equal share of Cost, e.g. Cost 10 over 4 statements
                // gives 2.5 per statement; with no statements the loop never runs, so the division
                // result is never reported.
                var increment = (double)this.Cost / stmts.Length;

                foreach (var item in stmts)
                {
                    this.InstallItem(item, conn);

                    progressCallback(increment, null);
                }
            }
        }

        /// <summary>
        /// Switches the shared connection to the statement's database before each command, so
        /// consecutive statements can target different databases on one connection.
        /// </summary>
        private void InstallItem(TsStatement statement, Wrappers.TiSqlConnection conn)
        {
            conn.ChangeDatabase(statement.Database);

            using (var cmd = conn.CreateCommand())
            {
                this.Logger.Trace("Executing SQL: {0}", statement.Text);
                cmd.CommandText = statement.Text;
                // A single statement may run up to 1200 seconds before the command times out.
                cmd.CommandTimeout = 1200;
                var rowAffected = cmd.ExecuteNonQuery();
                this.Logger.Trace("{0} row(s) affected.", rowAffected);
            }
        }

        /// <summary>
        /// Flattens the statements of all child elements in document order and drops those with
        /// null or empty text, such as an empty Query or an empty batch after the last GO.
        /// </summary>
        [NotNull, ItemNotNull]
        private IEnumerable<TsStatement> GetAllStatements()
        {
            return from item in this.Self.Elements()
                   from stmt in this.GetSqlStatements(item)
                   where !string.IsNullOrEmpty(stmt.Text)
                   select stmt;
        }

        /// <summary>
        /// Maps one child element to its statements. Query gives a single statement whose Database
        /// and body are expanded with the current properties, and its Database must not expand to
        /// null or empty. Script defers to the file reader. Any other element name is a
        /// configuration error, which includes the line number when the XML carries line info.
        /// </summary>
        [NotNull, ItemNotNull]
        private IEnumerable<TsStatement> GetSqlStatements([NotNull] XElement item)
        {
            switch (item.Name.LocalName)
            {
                case "Query":
                    {
                        var database = this.StringExpander.ExpandString(item.Attribute("Database").AsString(), this.Properties);
                        if (string.IsNullOrEmpty(database))
                        {
                            throw new TcConfigurationError("Database attribute is missing");
                        }

                        return new[]
                               {
                                   new TsStatement
                                   {
                                       Database = database,
                                       Text = this.StringExpander.ExpandString(item.Value, this.Properties)
                                   }
                               };
                    }

                case "Script":
                    return this.GetStatementsFromScript(item);

                default:
                    if (((IXmlLineInfo)item).HasLineInfo())
                    {
                        throw new TcConfigurationError($"Unsupported element found under ExecuteSql: {item.Name.LocalName} (line {((IXmlLineInfo)item).LineNumber})");
                    }

                    throw new TcConfigurationError("Unsupported element found unter ExecuteSql: " + item.Name.LocalName);
            }
        }

        /// <summary>
        /// Reads the Source file lazily, line by line, and yields one statement per GO-separated
        /// batch, expanding each kept line with the properties. The Database attribute gives the
        /// starting database and may be absent if a USE line sets one first. A USE line switches
        /// the database only when IgnoreUseStatements expands to false. USE and GO lines never
        /// appear in batch text.
        /// </summary>
        [NotNull, ItemNotNull]
        private IEnumerable<TsStatement> GetStatementsFromScript([NotNull] XElement item)
        {
            var script = this.StringExpander.ExpandString(item.Attribute("Source").AsString(), this.Properties);
            if (script == null)
            {
                throw new TcConfigurationError("Source attribute is missing");
            }

            var database = this.StringExpander.ExpandString(item.Attribute("Database").AsString(), this.Properties);

            var ignoreUseStatements = this.StringExpander.ExpandBool(item.Attribute("IgnoreUseStatements").AsString(), this.Properties);

            var sb = new StringBuilder();

            using (var sr = this.fileWrap.OpenText(script))
            {
                string line;

                while ((line = sr.ReadLine()) != null)
                {
                    if (TcExecuteSql.useRegex.IsMatch(line))
                    {
                        if (ignoreUseStatements == false)
                        {
                            // Takes the name from either form, e.g. USE [My Db] gives My Db and
                            // use Sales gives Sales; the switch also applies to the batch being
                            // collected, because Database is read only when that batch is yielded.
                            database = TcExecuteSql.useRegex.Match(line).Groups["database"].Value;
                        }
                    }
                    else if (TcExecuteSql.goRegex.IsMatch(line))
                    {
                        // A batch can't be emitted without a database, so a GO before any Database
                        // attribute or USE line fails.
                        if (database == null)
                        {
                            throw new TcConfigurationError("Database was not set before GO statement");
                        }

                        yield return
                            new TsStatement
                            {
                                Database = database,
                                Text = sb.ToString()
                            };

                        // Clears the buffer so the next batch starts empty.
                        sb.Length = 0;
                    }
                    else
                    {
                        sb.AppendLine(this.StringExpander.ExpandString(line, this.Properties));
                    }
                }

                // Lines after the last GO, or the whole file when it has no GO, form a final
                // batch; even an empty final batch needs a database here, so a file that never
                // sets one fails.
                if (database == null)
                {
                    throw new TcConfigurationError("Database was not set before GO statement");
                }

                yield return new TsStatement
                             {
                                 Database = database,
                                 Text = sb.ToString()
                             };
            }
        }

        /// <summary>
        /// Matches USE at the start of a line, case-insensitively, followed by a bracketed name or
        /// a name of word characters; anything after the name is ignored.
        /// </summary>
        private static readonly Regex useRegex = new Regex(@"^\s*USE\s+(?:\[(?<database>.*?)\]|(?<database>\w+))", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a line starting with GO followed by a semicolon, whitespace or end of line, so
        /// GO; and GO 5 count as separators while GOTO does not; the rest of such a line is
        /// discarded.
        /// </summary>
        private static readonly Regex goRegex = new Regex(@"^\s*GO(;|\s|$)", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// One batch of SQL together with the database it must run in.
        /// </summary>
        [DebuggerDisplay("{Database}: {Text}")]
        private struct TsStatement
        {
            [NotNull]
            public string Database { get; set; }

            [NotNull]
            public string Text { get; set; }
        }
    }
}
