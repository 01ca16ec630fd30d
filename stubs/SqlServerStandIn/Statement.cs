// Part of the stand-in for SQL Server: one statement of a T-SQL batch. A plain statement has
// Tokens; IF has Condition, Then and Else; BEGIN ... END has Body.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    internal sealed class Statement
    {
        public List<Token> Tokens { get; set; }

        public List<Token> Condition { get; set; }

        public Statement Then { get; set; }

        public Statement Else { get; set; }

        public List<Statement> Body { get; set; }
    }
}
