// Part of the stand-in for SQL Server: one token of T-SQL text; a parenthesised part is one
// Group token holding its own tokens.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// Kinds of T-SQL token; a Token pairs a kind with its text, and a Group token holds its
    /// parenthesised tokens in Children.
    /// </summary>
    internal enum TokenKind
    {
        Word,
        Quoted,
        Variable,
        Text,
        Number,
        Symbol,
        Group
    }

    internal sealed class Token
    {
        public Token(TokenKind kind, string value, List<Token> children = null)
        {
            Kind = kind;
            Value = value;
            Children = children;
        }

        public TokenKind Kind { get; }

        public string Value { get; set; }

        public List<Token> Children { get; set; }

        public bool IsName
        {
            get { return Kind == TokenKind.Word || Kind == TokenKind.Quoted; }
        }

        public bool Is(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Value, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSymbol(string symbol)
        {
            return Kind == TokenKind.Symbol && Value == symbol;
        }

        public static Token Word(string value)
        {
            return new Token(TokenKind.Word, value);
        }

        public static Token Symbol(string value)
        {
            return new Token(TokenKind.Symbol, value);
        }

        public static Token Group(List<Token> children)
        {
            return new Token(TokenKind.Group, null, children);
        }
    }
}
