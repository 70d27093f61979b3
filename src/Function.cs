/*
 * Lowers one function of the syntax tree into text for a stack machine. Each instruction is a line
 * of the form "  op\toperand". GenerateAsm gives each argument a numbered register and emits pops
 * for them, then walks the body through the recursive AddInstruction. That walk adds to a
 * name-to-register dictionary as definitions and assignments appear, so the "local" header is
 * built last and placed in front. Control-flow forms take label numbers from a static counter that
 * every instance shares. StaticLink rewrites call names through a FunctionsIndex before code is
 * generated, and CanBeEvaluatedWith with Compare checks an argument list against the signature.
 */
using System;
using System.Collections.Generic;
using Zalnovel.Model;
using Zalnovel.Core;

namespace Zalnovel.Tools.Hnc.Generator
{
    class Function : Entity, IConstruction
    {
        /// <summary>
        /// Enclosing namespace; QualifiedName builds the dotted prefix from it and StaticLink
        /// resolves calls within it.
        /// </summary>
        public Namespace Parent { get; set; }
        public List<ArgumentNode> Arguments { get; set; }
        public ITypeNode ReturnType { get; set; }
        public CodeBlock Body { get; set; }
        /// <summary>
        /// Static, so every Function shares it: each If, While, Do and Switch takes the next
        /// numbers from it. Label names such as l7 therefore do not repeat between functions
        /// generated in the same run, since nothing shown resets it.
        /// </summary>
        static int FLabels = 0;

        public bool IsImported { get; set; }
        public bool IsPrivate { get; set; }

        /// <summary>
        /// Locally defined, private function. Arguments stays null here, which GenerateAsm skips
        /// and which CanBeEvaluatedWith matches only against a null argument list.
        /// </summary>
        public Function()
        {
            IsImported = false;
            IsPrivate = true;
        }
        /// <summary>
        /// Named functions start as imported and public, with an empty argument list that is not
        /// null. So CanBeEvaluatedWith accepts an empty call list for them but rejects a null one.
        /// </summary>
        public Function(string name)
        {
            Name = name;
            IsImported = true;
            IsPrivate = false;

            Arguments = new List<ArgumentNode>();
        }

        /// <summary>
        /// Joins the parent's qualified name and this name with a dot: a parent named "Core" and a
        /// function "run" give "Core.run". With no parent, or a parent whose qualified name is
        /// empty, only Name is returned.
        /// </summary>
        internal string QualifiedName()
        {
            if (Parent != null)
            {
                var parentQName = Parent.QualifiedName();
                if (!string.IsNullOrEmpty(parentQName))
                    return parentQName + "." + Name;
            }


            return Name;

        }

        /// <summary>
        /// Arguments get registers $00, $01, and so on, in the order they are declared. The pops
        /// run in that same order, so the first argument must be on top of the stack on entry. The
        /// Call case gets this by pushing arguments last to first.
        /// </summary>
        internal string GenerateAsm()
        {
            string result = "";
            Dictionary<string, string> registers = new Dictionary<string, string>();

            int r = 0;
            if (Arguments != null)
            {
                foreach (var a in Arguments)
                {
                    var newreg = MakeRegisterName(r);
                    registers[a.Name] = newreg;
                    r += 1;
                }

                foreach (var a in Arguments)
                {
                    AddInstruction(ref result, "pop", registers[a.Name]);
                }
            }

            // Body must be set; each item adds to the same register dictionary, so later
            // statements see names bound earlier.
            foreach (var i in Body.Items) {
                AddInstruction(ref result, i, registers);
            }

            // The header is built after the body because the body can add registers. For example,
            // two arguments plus one defined variable give "  local\t3".
            string localHeader = "";

            // A function with no arguments and no locals gets no local line at all.
            if (registers.Count>0)
            AddInstruction(ref localHeader, "local", registers.Count);

            return localHeader + result;
        }

        /// <summary>
        /// Recursive emitter: it appends the instructions for one expression to result and may add
        /// names to registers. Expression kinds without a case here, such as Case, emit nothing.
        /// </summary>
        private static void AddInstruction(ref string result, IExpression i, Dictionary<string, string> registers)
        {
            switch (i.Kind)
            {
                case ExpressionKind.New:
                    {
                        var n = i as NewExpression;
                        // An integral "vector" type creates an empty array with toarray 0. Any
                        // other integral name only prints a console message and emits no
                        // instruction.
                        if (n?.ResultType is IntegralTypeNode htype)
                        {
                            switch (htype.Name)
                            {
                                case "vector":
                                    AddInstruction(ref result, "toarray", 0);
                                    break;
                                default:
                                    Console.WriteLine("[FATAL] Unsupported");
                                    break;
                            }

                            break;
                        }
                        else if (n?.ResultType is ContainerTypeNode ctype)
                        {
                            switch (ctype.Name)
                            {
                                case "vector":
                                    // A vector whose element type is byte or uint8 uses "append 0"
                                    // instead of "toarray 0". Other element types, and other
                                    // container names, use toarray.
                                    bool isByteVector = (ctype.TypeParam is IntegralTypeNode t) && (t.Name == "byte" || t.Name == "uint8");

                                    if (isByteVector)
                                        AddInstruction(ref result, "append", 0);
                                    else
                                        AddInstruction(ref result, "toarray", 0);

                                    break;
                                default:
                                    AddInstruction(ref result, "toarray", 0);
                                    break;
                            }
                        }
                        break;
                    }
                case ExpressionKind.Operator:
                    {
                        var o = i as OperatorExpression;

                        // Operands are pushed left to right, then one opcode follows. Arithmetic,
                        // bitwise, equality, lhs and rhs carry the operand count, so a
                        // three-operand add ends in "add\t3". Comparisons, get, set, length, inc,
                        // dec and deref carry no operand. Operators without a case emit nothing,
                        // not even their operands.
                        switch (o.Operator)
                        {
                            case FunctionKind.Equals:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "eq", o.Arguments.Count);
                                break;
                            case FunctionKind.Add:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "add", o.Arguments.Count);
                                break;
                            case FunctionKind.BitAnd:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "and", o.Arguments.Count);
                                break;
                            case FunctionKind.BitOr:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "or", o.Arguments.Count);
                                break;
                            case FunctionKind.BitXor:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "xor", o.Arguments.Count);
                                break;
                            case FunctionKind.Sub:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "sub", o.Arguments.Count);
                                break;
                            case FunctionKind.Div:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "div", o.Arguments.Count);
                                break;
                            case FunctionKind.Mul:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "mul", o.Arguments.Count);
                                break;
                            case FunctionKind.Mod:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "mod", o.Arguments.Count);
                                break;
                            case FunctionKind.Less:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "ls");
                                break;
                            case FunctionKind.LessOrEqual:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "le");
                                break;
                            case FunctionKind.Greater:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "gr");
                                break;
                            case FunctionKind.GreaterOrEqual:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "ge");
                                break;
                            case FunctionKind.Get:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "get");
                                break;
                            case FunctionKind.Set:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "set");
                                break;
                            case FunctionKind.Length:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "length");
                                break;
                            case FunctionKind.IncPrefix:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "inc");
                                break;
                            case FunctionKind.DecPrefix:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "dec");
                                break;
                            // The first argument is the value and the second is the target. The
                            // value is pushed, then popped into the target's register. A name not
                            // seen before gets the register numbered by the current dictionary
                            // size.
                            case FunctionKind.Assign:
                                AddInstruction(ref result, o.Arguments[0], registers);

                                var vname2 = GetVariableName( o.Arguments[1]);
                                string regname2 = vname2;

                                if (!registers.TryGetValue(vname2, out regname2))
                                {
                                    regname2 = MakeRegisterName(registers.Count);
                                    registers[vname2] = regname2;
                                }

                                AddInstruction(ref result, "pop", regname2);
                                break;
                            case FunctionKind.Not:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);
                                // The empty operand still produces the tab, so the line reads "
                                // not\t".
                                AddInstruction(ref result, "not", "");
                                break;
                            case FunctionKind.Throw:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);
                                // throw is always emitted with operand 1, whatever number of
                                // arguments was pushed before it.
                                AddInstruction(ref result, "throw", "1");
                                break;
                            case FunctionKind.Lhs:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "lhs", o.Arguments.Count);
                                break;
                            case FunctionKind.Rhs:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "rhs", o.Arguments.Count);
                                break;
                            case FunctionKind.Deref:
                                foreach (var a in o.Arguments)
                                    AddInstruction(ref result, a, registers);

                                AddInstruction(ref result, "deref");
                                break;
                        }

                        break;

                    }
                // Same lowering as the Assign operator: Rhs is evaluated first, then popped into
                // Lhs's register, which is created when the name is new.
                case ExpressionKind.Assigment:
                    {
                        var v = i as AssigmentExpression;
                        AddInstruction(ref result, v.Rhs, registers);

                        var vname = GetVariableName(v.Lhs);
                        string regname = vname;

                        if (!registers.TryGetValue(vname, out regname))
                        {
                            regname = MakeRegisterName(registers.Count);
                            registers[vname] = regname;
                        }

                        AddInstruction(ref result, "pop", regname);
                        break;
                    }
                // A name already bound pushes its register. "@incdec" is given a new register the
                // first time it is seen. Any other unknown value is pushed as its own text.
                case ExpressionKind.Value:
                    {
                        var v = i as ValueExpression;

                        var vname = v.Value;
                        string regname = vname;

                        if (!registers.TryGetValue(vname, out regname))
                        {
                            if (vname == "@incdec")
                            {
                                regname = MakeRegisterName(registers.Count);
                                registers[vname] = regname;
                            }
                            else
                                regname = vname;
                        }

                        AddInstruction(ref result, "push", regname);
                        break;
                    }
                case ExpressionKind.ConstantString:
                    {
                        var v = i as ConstantStringExpression;

                         // The value is wrapped in double quotes and becomes the push operand.
                         AddInstruction(ref result, "push", "\"" + v.Value + "\"");
                        break;
                    }
                case ExpressionKind.Return:
                    {
                        // The returned value, if there is one, is left on the stack before return.
                        var v = i as ReturnExpression;

                        if (v.Expression!=null)
                            AddInstruction(ref result, v.Expression, registers);
                        AddInstruction(ref result, "return");
                        break;
                    }
                case ExpressionKind.Call:
                    {
                        // Arguments are pushed from last to first, so the first argument ends on
                        // top, where the callee's pops expect it.
                        var v = i as CallExpression;

                        if (v.Arguments!=null)
                        {
                            for (int j = v.Arguments.Count-1; j >= 0; j--)
                            {
                                var a = v.Arguments[j];

                                AddInstruction(ref result, a, registers);
                            }
                        }

                        // Names in IsSystemFunction become opcodes of their own: toupper and
                        // tolower take operand 1, trace takes the argument count, and the rest
                        // take none. Other names use scall when they start with "System." and call
                        // otherwise.
                        if (IsSystemFunction(v.FunctionName))
                        {
                            if (v.FunctionName == "toupper" || v.FunctionName == "tolower")
                                AddInstruction(ref result, v.FunctionName, "1");
                            else if (v.FunctionName == "trace")
                                AddInstruction(ref result, v.FunctionName, v.Arguments.Count);
                            else
                                AddInstruction(ref result, v.FunctionName);
                        }
                        else
                        {
                            if (v.FunctionName.StartsWith("System."))
                            AddInstruction(ref result, "scall", v.FunctionName);
                            else
                                AddInstruction(ref result, "call", v.FunctionName);
                        }
                        break;
                    }
                case ExpressionKind.InitializerList:
                    {
                        // Elements are pushed in reverse, then gathered: {a,b,c} pushes c, b, a
                        // and then emits "toarray\t3".
                        var v = i as ConstructArrayExpression;

                        if (v.Arguments != null)
                        {
                            for (int j = v.Arguments.Count-1; j >= 0; j--)
                            {
                                var a = v.Arguments[j];

                                AddInstruction(ref result, a, registers);
                            }
                        }

                        AddInstruction(ref result, "toarray", v.Arguments.Count);
                        break;
                    }
                case ExpressionKind.MessageInitializer:
                    {
                        // The message pattern is registered with Program.Segment and its returned
                        // id goes after "message". Each parameter then pushes its value, loads its
                        // key through HNext.MessageParamToAsm and stores it with set.
                        var v = i as MessageInitializerExpression;

                        MetaTextLine mtlTemplate = v.GetPattern(registers);

                        result += "  message\t"+ Program.Segment.RegisterMessage(mtlTemplate) + "\n";

                        foreach (var param in v.Params)
                        {
                            AddInstruction(ref result, param.Value, registers);
                            result += "  lds\t" + HNext.MessageParamToAsm(param.Name) + "\n";
                            result += "  set\n";
                        }
                       
                        break;
                    }
                case ExpressionKind.CodeBlock:
                    {
                        // Nested items are emitted in order and share the enclosing register
                        // dictionary, so names defined inside stay bound afterwards.
                        CodeBlock v = i as CodeBlock;

                        foreach (var i2 in v.Items)
                            AddInstruction(ref result, i2, registers);

                        break;
                    }
                case ExpressionKind.VariableDefinition:
                    {
                        // This always takes a new register, even when the name is already bound,
                        // and rebinds the name to it. The initial value must already be on the
                        // stack for the pop.
                        VariableExpression v = i as VariableExpression;

                        var newreg = MakeRegisterName(registers.Count);
                        registers[v.Value] = newreg;

                        AddInstruction(ref result, "pop", newreg);
                        break;
                    }
                case ExpressionKind.If:
                    {
                        // l1 marks the end and l2 the else branch. For example, with FLabels at 4
                        // the output is: condition, "njump l5", then branch, "jump l4", "l5:",
                        // else branch, "l4:". With no Then branch the jump is left out.
                        IfExpression v = i as IfExpression;
                        var l1 = FLabels; FLabels++; var l2 = FLabels; FLabels++;

                        AddCondition(ref result, v.Condition, registers, "l" + l2);

                        if (v.Then != null)
                        {
                            AddInstruction(ref result, v.Then, registers);
                            AddInstruction(ref result, "jump", "l" + l1);
                        }
                        AddLabel(ref result, "l" + l2);
                        if (v.Else != null)
                        {
                            AddInstruction(ref result, v.Else, registers);
                        }
                        AddLabel(ref result, "l" + l1);
                        break;
                    }
                case ExpressionKind.While:
                    {
                        // l1 is the loop top and l2 the exit. The condition is tested before every
                        // pass, and a false value leaves through l2.
                        WhileExpression v = i as WhileExpression;

                        var l1 = FLabels; FLabels++; var l2 = FLabels; FLabels++;

                        AddLabel(ref result, "l" + l1);
                        AddCondition(ref result, v.Condition, registers, "l" + l2);
                        AddInstruction(ref result, v.Body, registers);
                        AddInstruction(ref result, "jump", "l" + l1);
                        AddLabel(ref result, "l" + l2);

                        break;
                    }
                case ExpressionKind.Do:
                    {
                        // The body runs first, then the condition is pushed, and cjump goes back
                        // to the top while it holds, so the body always runs at least once.
                        DoExpression v = i as DoExpression;

                        var l1 = FLabels; FLabels++;

                        AddLabel(ref result, "l" + l1);
                        AddInstruction(ref result, v.Body, registers);
                        AddInstruction(ref result, v.Condition, registers);
                        AddInstruction(ref result, "cjump", "l" + l1);

                        break;
                    }
                case ExpressionKind.Switch:
                    {
                        // The tested value is stored once in a new register so that each case can
                        // push it again for comparison.
                        SwitchExpression v = i as SwitchExpression;

                        AddInstruction(ref result, v.Condition, registers);
                        //esta va en el stack
                        var newreg = MakeRegisterName(registers.Count);
                        registers["?hng_swtch" + registers.Count] = newreg;
                        AddInstruction(ref result, "pop", newreg);

                        //Creo las direcciones de los labels
                        List<string> labels = new List<string>();
                        // One label per case plus one for after the switch. For example, two cases
                        // with FLabels at 10 give l10, l11 and l12.
                        for (int j = 0; j < v.Cases.Count+1; j++)
                        {
                            labels.Add("l" + FLabels);
                            FLabels++;
                        }

                        int sublabel = 0;
                        bool all = false;
                        foreach (CaseExpression c in v.Cases)
                        {
                            string l = labels[sublabel];
                            AddLabel(ref result, l);

                            //todos los valores debe coincidir y si encuentro, salto al bloque respectivo
                            //buscar todos los valores... si no coinciden, salto a la direccion de post-bloque.
                            switch (c.Values.Count)
                            {

                                // One value: compare it with the stored value, and if they differ
                                // jump to the next case's label; otherwise fall through into the
                                // body.
                                case 1:
                                    AddInstruction(ref result, "push", newreg);
                                    AddInstruction(ref result, c.Values[0], registers);
                                    AddInstruction(ref result, "eq", 2);
                                    sublabel++;
                                    AddInstruction(ref result, "njump", labels[sublabel]);
                                    break;
                                // No values marks a default case: there is no test, so its body
                                // runs whenever control reaches it.
                                case 0:
                                    all = true;
                                    break;
                                // Several values: any match jumps to this case's body label, and
                                // if none matches, jump on to the next case's label.
                                default:
                                    for (int j = 0; j < c.Values.Count; j++)
                                    {
                                        AddInstruction(ref result, "push", newreg);
                                        AddInstruction(ref result, c.Values[j], registers);

                                        AddInstruction(ref result, "eq", 2);
                                        AddInstruction(ref result, "cjump", labels[sublabel] + "body");
                                    }
                                    sublabel++;
                                    AddInstruction(ref result, "jump", labels[sublabel]);
                                    break;
                            }
                            // No jump follows a body, so control continues into the next case's
                            // label and test.
                            AddLabel(ref result, l + "body");
                            AddInstruction(ref result, c.Body, registers);
                        }


                        // The closing label is emitted only when no case was without values.
                        if (!all)
                        {
                            AddLabel(ref result, labels[sublabel]);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// A Mul at the top of a condition is lowered as a short-circuit AND: each operand is
        /// evaluated and followed by its own njump. So a*b gives: a, "njump L", b, "njump L". Any
        /// other condition is evaluated once with a single njump.
        /// </summary>
        private static void AddCondition(ref string result, IExpression i, Dictionary<string, string> registers, string nextLabel)
        {
            if (i.Kind == ExpressionKind.Operator && (i as OperatorExpression).Operator == FunctionKind.Mul)
            {
                OperatorExpression o = i as OperatorExpression;

                for (int j = 0; j < o.Arguments.Count; j++)
                {
                    AddInstruction(ref result, o.Arguments[j], registers);
                    AddInstruction(ref result, "njump", nextLabel);
                }
            }
                else
            {
                AddInstruction(ref result, i, registers);
                AddInstruction(ref result, "njump", nextLabel);
            }
        }

        /// <summary>
        /// Only Value and Variable expressions name a target; every other expression yields an
        /// empty string.
        /// </summary>
        private static string GetVariableName(IExpression expression)
        {
            switch (expression)
            {
                case ValueExpression v: return v.Value;
                case VariableExpression v: return v.Value;
            }

            return "";
        }


        /// <summary>
        /// Names in this list are emitted as direct opcodes instead of call or scall.
        /// </summary>
        private static bool IsSystemFunction(string p)
        {
            return p == "car" || p == "cdr" ||
                p == "list" ||
                p == "trace" || p == "toupper" ||
                p == "tolower" ||
                p == "trim" || p == "ltrim" ||
                p == "rtrim" || p == "findfirstof" ||
                p == "findlastof" || p == "findfirstnotof" ||
                p == "findlastnotof";
        }

        /// <summary>
        /// Integral types map through ToClassName and List maps to "List"; any other kind throws.
        /// </summary>
        private static string ToString(ITypeNode type)
        {
            switch (type.Kind)
            {
                case TypeKind.Integral:
                    return ToClassName(((IntegralTypeNode)type).Name);
                case TypeKind.List:
                    return "List";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Capitalises the first letter and adds "System.", so "int32" becomes "System.Int32". An
        /// empty name makes Substring throw.
        /// </summary>
        private static string ToClassName(string p)
        {
            return "System." + p.Substring(0, 1).ToUpper() + p.Substring(1);
        }

        private static void AddLabel(ref string result, string p)
        {
            result += p + ":\n";
        }

        /// <summary>
        /// Pads to at least two digits: 3 gives "$03", 12 gives "$12" and 123 gives "$123".
        /// </summary>
        private static string MakeRegisterName(int reg)
        {
            return "$" + reg.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Generic, so that numeric counts and string operands format the same way after the tab.
        /// </summary>
        private static void AddInstruction<T>(ref string container, string ins, T p)
        {
            container += "  " + ins + "\t" + p + System.Environment.NewLine;
        }
        private static void AddInstruction(ref string container, string ins)
        {
            container += "  " + ins + System.Environment.NewLine;
        }

        /// <summary>
        /// Resolves the calls in the body against this function's parent namespace.
        /// </summary>
        internal void StaticLink(FunctionsIndex index)
        {
            StaticLink(Parent, Body.Items, index);
        }



        internal static void StaticLink(Namespace parent, IEnumerable<IExpression> items, FunctionsIndex index)
        {
            foreach (var i in items)
            {
                StaticLink(parent, i, index);
            }
        }

        /// <summary>
        /// Walks the tree and resolves a call's arguments before the call itself. Assignment visits
        /// only Rhs. Kinds without a case, such as Do, InitializerList and VariableDefinition, are
        /// left as they are.
        /// </summary>
        private static void StaticLink(Namespace parent, IExpression i, FunctionsIndex index)
        {
           switch (i.Kind)
            {
                case ExpressionKind.CodeBlock:
                    {
                        var v = i as CodeBlock;
                        StaticLink(parent, v.Items, index);
                        break;
                     }
                 case ExpressionKind.Call:
                    {
                        var v = i as CallExpression;

                        if (v.Arguments != null)
                        {
                            StaticLink(parent, v.Arguments, index);
                        }

                        System.Console.WriteLine("Static linking " + v.FunctionName);
                        // The setter replaces the name derived from Function, so GenerateAsm later
                        // emits the resolved name.
                        v.FunctionName = index.StaticLink(parent, v);

                        System.Console.WriteLine("Was set to " + v.FunctionName);

                        break;
                    }
                case ExpressionKind.If:
                    {
                        var v = i as IfExpression;

                        StaticLink(parent, v.Condition, index);
                        if (v.Then != null)
                            StaticLink(parent, v.Then, index);
                        if (v.Else != null)
                            StaticLink(parent, v.Else, index);
                        break;
                    }
                case ExpressionKind.Assigment:
                    {
                        var v = i as AssigmentExpression;
                        StaticLink(parent, v.Rhs, index);
                        break;
                    }
                case ExpressionKind.Operator:
                    {
                        var v = i as OperatorExpression;

                        StaticLink(parent, v.Arguments, index);

                        break;
                    }
                case ExpressionKind.While:
                    {
                        var v = i as WhileExpression;

                        StaticLink(parent, v.Condition, index);
                        if (v.Body!= null)
                            StaticLink(parent, v.Body, index);
                        break;
                    }
                case ExpressionKind.Return:
                    {
                        var v = i as ReturnExpression;
                        if (v.Expression != null)
                            StaticLink(parent, v.Expression, index);
                        break;
                    }
                case ExpressionKind.Switch:
                    {
                        var v = i as SwitchExpression;

                        StaticLink(parent, v.Condition, index);

                        foreach (var c in v.Cases)
                            StaticLink(parent, c.Body, index);

                        break;
                    }
            }
        }

        /// <summary>
        /// Null Arguments matches only a null list. Otherwise the counts must be equal and each
        /// argument is type-checked by position. Arguments whose ResultType is null are accepted
        /// without a check, so an untyped expression fits any parameter.
        /// </summary>
        internal bool CanBeEvaluatedWith(List<IExpression> list)
        {
            

            if (Arguments == null)
                return list == null;

            if (list==null || !(Arguments.Count == list.Count))
                return false;


            for (int i = 0; i < Arguments.Count; i++)
            {
                if (list[i].ResultType!=null)
                {
                    if (!Compare(Arguments[i].ArgType, list[i].ResultType))
                        return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Integral types match when the names are equal or either one is "any". int32 also matches
        /// uint32, int8 and uint8 in both directions, but int8 and uint8 do not match each other.
        /// Any two lists match, and every other pairing fails.
        /// </summary>
        static bool Compare(ITypeNode t1, ITypeNode t2)
        {
            if (t1.Kind == TypeKind.Integral && t2.Kind == TypeKind.Integral)
            {
                var it1 = (IntegralTypeNode)t1;
                var it2 = (IntegralTypeNode)t2;

                if (it1.Name == it2.Name || it1.Name == "any" || it2.Name == "any")
                    return true;
                if (it1.Name == "int32" && it2.Name == "uint32")
                    return true;
                if (it1.Name == "uint32" && it2.Name == "int32")
                    return true;
                if (it1.Name == "int8" && it2.Name == "int32")
                    return true;
                if (it1.Name == "int32" && it2.Name == "int8")
                    return true;
                if (it1.Name == "uint8" && it2.Name == "int32")
                    return true;
                if (it1.Name == "int32" && it2.Name == "uint8")
                    return true;
            }
            else if (t1.Kind == TypeKind.List && t2.Kind == TypeKind.List)
            {
                return true;
            }
            return false;
        }
    }
}
