/*
 * Builds a message expression typed as the integral "message", named after a value or a dotted
 * call chain. GetPattern splits its initializer parameters: constant values not naming a register
 * go into a MetaTextLine pattern, and the rest are collected into FParams and exposed through
 * Params.
 */
using System.Collections.Generic;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class MessageInitializerExpression : IExpression
    {
        List<MessageParam> FParams = new List<MessageParam>();

        public MessageInitializerExpression(IExpression name, MessageParamList initializer)
        {
            ResultType = new IntegralTypeNode("message");
            Parameters = initializer;
            Name = GenerateMessageName(name);
        }

        /// <summary>
        /// A value yields its text; a call yields its function's name with each argument's name
        /// prepended with a dot, so f with arguments a, b gives "a.f", then "b.a.f". Any other
        /// expression falls back to ToString.
        /// </summary>
        private string GenerateMessageName(IExpression v)
        {
            switch (v)
            {
                case ValueExpression ve:
                    return ve.Value;
                case CallExpression ce:
                    var cr = GenerateMessageName(ce.Function);
                    foreach (var ca in ce.Arguments)
                        cr = GenerateMessageName(ca) + "." + cr;
                    return cr;
            }
            return v.ToString();
        }

        #region IExpression
        public MessageParamList Parameters { get; set; }
        public string Name { get; set; }

        public ExpressionKind Kind => ExpressionKind.MessageInitializer;

        public ITypeNode ResultType { get; set; }
        #endregion

        public IEnumerable<MessageParam> Params => FParams;

        /// <summary>
        /// FParams is never cleared, so each call appends the non-constant parameters again.
        /// </summary>
        public MetaTextLine GetPattern(IDictionary<string, string> registers)
        {
            var r = new MetaTextLine(0, Name, "1");
            foreach (var v in Parameters.Parameters)
            {
                if (v.Value is ValueExpression value &&
                    value.Value.IsConstant() &&
                    !registers.ContainsKey(value.Value))
                {
                    r.AddChildren(v.Name, value.Value);
                }
                else
                {
                    FParams.Add(v);
                }
            }

            return r;
        }
    }
}
