/*
 * Replays a recorded sequence of rule numbers to build a program's object model, then generates
 * output from it. Main reads a binary file of rule numbers and two string tables, then loads
 * library files through the functions index. BuildObjectModel then passes each rule to FireRule in
 * file order. Each rule pops values that earlier rules left on the static stacks and pushes what
 * it builds, so those stacks are the only state rules share. The resulting namespace tree is
 * indexed and linked, then written out as assembly text, a library file, a .hdb file and, when
 * messages exist, a message definition file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Core;
using Zalnovel.Tools.Hnc.Generator;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;
using Zalnovel.Diagnostics;

namespace Zalnovel.Tools.Hnc.Generator
{
    #region Generator metadata initialization
    static partial class Program
    {
        // internal generator data
        static List<int> Rules = new List<int>();
        /// <summary>
        /// Identifier and name texts from the input file's first string table. They are pushed in
        /// read order, so the last one read is popped first. Main replaces this stack before
        /// reading. Rules 10, 23, 24, 38, 134, 145, 160, 161 and 184 pop from it.
        /// </summary>
        static Stack<string> Arguments = new Stack<string>();
        /// <summary>
        /// String literal texts from the input file's second table. Only rule 137 pops them, so
        /// their order does not depend on the identifier table.
        /// </summary>
        static readonly Stack<string> Strings = new Stack<string>();

        // stacks for parsing nodes
        static readonly Stack<string> Variables = new Stack<string>();

        //string stacks
        static readonly Stack<string> FunctionNames = new Stack<string>();
        /// <summary>
        /// Names taken by the rule that builds a namespace (9) or by a use statement (22).
        /// </summary>
        static readonly Stack<string> NamespaceNames = new Stack<string>();
        static readonly Stack<string> ObjectNames = new Stack<string>();
        static readonly Stack<string> MemberNames = new Stack<string>();
        /// <summary>
        /// Alias names pushed by rule 23; rule 21 pairs each with a type to make a Typedef.
        /// </summary>
        static readonly Stack<string> TypeAliases = new Stack<string>();
        /// <summary>
        /// Names pushed by rule 38 and taken by the rules that build a function argument (30, 32
        /// and 36).
        /// </summary>
        static readonly Stack<string> ArgNames = new Stack<string>();

        //type stack
        static readonly Stack<Typedef> Typedefs = new Stack<Typedef>();
        /// <summary>
        /// Built-in type nodes pushed by rules 42-56 and 177-179. Rule 39 moves the top one onto
        /// Types, where the other rules read types from.
        /// </summary>
        static readonly Stack<ITypeNode> IntegralTypes = new Stack<ITypeNode>();
        static readonly Stack<ITypeNode> Types = new Stack<ITypeNode>();
        /// <summary>
        /// Rule 19 pushes a void node and rule 20 moves a parsed type here. The function-building
        /// rules test for VoidTypeNode to decide whether to append an empty return.
        /// </summary>
        static readonly Stack<ITypeNode> ReturnTypes = new Stack<ITypeNode>();

        //function param helpers
        static readonly Stack<ArgumentNode> FunctionArguments = new Stack<ArgumentNode>();
        /// <summary>
        /// The finished argument list of the function being built. Rule 25 moves it from ArgLists,
        /// and rule 26 supplies an empty list instead.
        /// </summary>
        static readonly Stack<List<ArgumentNode>> FuncArgList = new Stack<List<ArgumentNode>>();
        /// <summary>
        /// Lists of plain arguments: rule 35 starts one and rule 34 appends to the list on top.
        /// </summary>
        static readonly Stack<List<ArgumentNode>> BasicArgLists = new Stack<List<ArgumentNode>>();
        /// <summary>
        /// Argument lists assembled by rules 27-32, which rule 25 then hands to FuncArgList.
        /// </summary>
        static readonly Stack<List<ArgumentNode>> ArgLists = new Stack<List<ArgumentNode>>();

        //operator/expression stacks
        static readonly Stack<IExpression> Expressions = new Stack<IExpression>();
        /// <summary>
        /// Statements: blocks, loops, branches, returns, switches and declarations are all pushed
        /// here.
        /// </summary>
        static readonly Stack<IExpression> Operators = new Stack<IExpression>();
        static readonly Stack<IExpression> Indexes = new Stack<IExpression>();
        /// <summary>
        /// Expression precedence ladder: Op15 holds complete expressions and Op1 holds primary
        /// terms. Each level has a pass-through rule that lifts a value unchanged from the level
        /// below. Other rules combine a value of that level with one from the level below into an
        /// operator node, so a lower-numbered level binds more tightly.
        /// </summary>
        static readonly Stack<IExpression> Op15 = new Stack<IExpression>();
        static readonly Stack<IExpression> Op14 = new Stack<IExpression>();
        static readonly Stack<IExpression> Op13 = new Stack<IExpression>();
        static readonly Stack<IExpression> Op12 = new Stack<IExpression>();
        static readonly Stack<IExpression> Op11 = new Stack<IExpression>();
        static readonly Stack<IExpression> Op10 = new Stack<IExpression>();
        static readonly Stack<IExpression> Op9  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op8  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op7  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op6  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op5  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op4  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op3  = new Stack<IExpression>();
        static readonly Stack<IExpression> Op2  = new Stack<IExpression>();
        /// <summary>
        /// Primary terms: identifiers, string literals, null, object and array constructions, and
        /// full expressions re-entered by rule 170.
        /// </summary>
        static readonly Stack<IExpression> Op1  = new Stack<IExpression>();
        //case pattern matching helper
        static readonly Stack<IExpression> CaseConditions = new Stack<IExpression>();
        /// <summary>
        /// Declarations built by rules 143 and 144. Each is an Assign node from an initial value to
        /// the new variable.
        /// </summary>
        static readonly Stack<IExpression> VariableDeclarations = new Stack<IExpression>();

        //call helpers
        static readonly Stack<IExpression> Params = new Stack<IExpression>();
        /// <summary>
        /// Call argument lists: rule 141 starts one with the first parameter, rule 140 appends each
        /// later one, and rule 131 takes the finished list.
        /// </summary>
        static readonly Stack<List<IExpression>> ParamLists = new Stack<List<IExpression>>();

        //body helper
        static readonly Stack<CodeBlock> CompositeOperators = new Stack<CodeBlock>();
        /// <summary>
        /// Block bodies for functions, moved here by rule 57 from CompositeOperators.
        /// </summary>
        static readonly Stack<CodeBlock> FunctionBodies = new Stack<CodeBlock>();
        /// <summary>
        /// Blocks under construction: rule 62 opens one with its first statement, rule 61 appends
        /// each later statement, and rule 58 closes it.
        /// </summary>
        static readonly Stack<CodeBlock> CodeBlocks = new Stack<CodeBlock>();

        //construction stacks
        static readonly Stack<Function>   Functions   = new Stack<Function>();
        /// <summary>
        /// A single top-level item from rules 3-7 and 176. A null entry marks an item that produces
        /// nothing, and rules 1 and 2 drop it.
        /// </summary>
        static readonly Stack<IConstruction> Construction = new Stack<IConstruction>();
        /// <summary>
        /// Lists of top-level items. The list left on top at the end of the replay becomes the
        /// content of System.
        /// </summary>
        static readonly Stack<List<IConstruction>> Constructions = new Stack<List<IConstruction>>();

        /// <summary>
        /// Bodies for rule 9: either the list on Constructions (rule 11) or a fresh empty list
        /// (rule 12).
        /// </summary>
        static readonly Stack<List<IConstruction>> NamespaceBodies = new Stack<List<IConstruction>>();
        static readonly Stack<Namespace> Namespaces = new Stack<Namespace>();

        /// <summary>
        /// Root namespace with an empty name. BuildObjectModel fills it with the top-level list and
        /// indexes it.
        /// </summary>
        static readonly Namespace System = new Namespace();
        /// <summary>
        /// Functions index shared by library loading, qualified-call resolution in MakePointPair,
        /// and all output generation in Main.
        /// </summary>
        static readonly FunctionsIndex Index = new FunctionsIndex();
        static readonly TypeManager TypeManager = new TypeManager();

        /// <summary>
        /// Array initializer lists: rule 163 starts one with the first element, rule 162 appends,
        /// and rule 157 turns it into an array construction.
        /// </summary>
        static readonly Stack<CallParamList> InitializerList = new Stack<CallParamList>();

        /// <summary>
        /// Switch cases: rules 149 and 150 create one, and rule 148 adds extra match values to the
        /// case on top. Rules 147 and 146 gather the cases into the list on CaseList.
        /// </summary>
        static readonly Stack<CaseExpression> Cases = new Stack<CaseExpression>();
        static readonly Stack<List<CaseExpression>> CaseList = new Stack<List<CaseExpression>>();

        /// <summary>
        /// Message parameter lists: rule 183 starts one, rule 182 appends, and rule 180 consumes
        /// it.
        /// </summary>
        static readonly Stack<MessageParamList> MessageParamList = new Stack<MessageParamList>();
        static readonly Stack<MessageParam> MessageParams = new Stack<MessageParam>();
        /// <summary>
        /// Visibility flags for rules 13 and 14: rule 18 pushes true and rule 17 false. The popped
        /// value becomes Function.IsPrivate; rules 15 and 16 do not pop a flag.
        /// </summary>
        static readonly Stack<bool> Modifiers = new Stack<bool>();
        /// <summary>
        /// Message definitions. Main creates this, loads it from messages.hdef next to the output
        /// when that file exists, and writes it back there when it is not empty.
        /// </summary>
        public static MessagesSegment Segment { get; set; }
        /// <summary>
        /// Read from Index once, during static initialization. Static field initializers run in
        /// text order, which is why Index is declared above this field.
        /// </summary>
        static readonly HashSet<string> ImportedNamespaces = Index.ImportedNamespaces;
        /// <summary>
        /// Counter behind NewLocalVariable. It is never reset, so temporary names stay unique
        /// across the whole run.
        /// </summary>
        static int VarCounter = 0;
    }
    #endregion

    static partial class Program
    {
        #region Rule firing wrapper
        /// <summary>
        /// Applies one rule number to the shared stacks. A case pops its inputs and pushes what it
        /// builds. Inputs on different stacks can be popped in any order. Inputs on the same stack
        /// come off in reverse of the order they were pushed, so the part reduced last is popped
        /// first.
        /// </summary>
        static void FireRule(int number)
        {
            switch (number)
            {
                // Rules 0, 8, 74, 75, 135, 136, 152-156 and 175 change no stack. They have cases
                // only so that they do not reach the default branch.
                case 0: break;
                // Rule 2 starts a new list with the top item, or an empty list when that item is
                // null. Rule 1 appends the top item to the list already open, dropping null.
                // Example: items A, null and B fired as rules 2, 1 and 1 give [A, B].
                case 1:
                    {
                        var c = Construction.Pop();
                        if (c != null)
                            Constructions.Peek().Add(c);
                    }
                    break;
                case 2:
                    {
                        var c = Construction.Pop();
                        if (c != null)
                            Constructions.Push(new List<IConstruction> {c});
                        else
                            Constructions.Push(new List<IConstruction>());
                    }
                    break;
                // Rules 3-5 wrap a finished namespace, function or typedef as one top-level item.
                // Rules 6, 7 and 176 push null for items that produce nothing.
                case 3: Construction.Push(Namespaces.Pop()); break;
                case 4: Construction.Push(Functions.Pop()); break;
                case 5: Construction.Push(Typedefs.Pop()); break;
                case 6: Construction.Push(null); break;
                case 7: Construction.Push(null); break;
                case 8: break;// project_name
                case 9:
                    {
                        // The name and body come from separate stacks, so the rules that supplied
                        // them (10, and 11 or 12) could have fired in either order.
                        var ns = new Namespace();
                        ns.Name = NamespaceNames.Pop();
                        ns.Content = NamespaceBodies.Pop();
                        Namespaces.Push(ns);
                    }
                    break;
                case 10: NamespaceNames.Push(Arguments.Pop()); break;
                case 11: NamespaceBodies.Push(Constructions.Pop()); break;
                case 12: NamespaceBodies.Push(new List<IConstruction>()); break;
                // For a void return type, the body is wrapped in a new block followed by
                // ReturnExpression(null). Otherwise the body is used as built. Rules 15 and 16
                // repeat this without reading a visibility flag, leaving IsPrivate at its default.
                case 13://function_with_args
                    {
                        var f = new Function();
                        f.IsPrivate = Modifiers.Pop();
                        f.Name = FunctionNames.Pop();
                        f.Arguments = FuncArgList.Pop();
                        f.ReturnType = ReturnTypes.Pop();
                        if (f.ReturnType is VoidTypeNode)
                        {
                            f.Body = new CodeBlock(FunctionBodies.Pop(), new ReturnExpression(null));
                        }
                        else
                            f.Body = FunctionBodies.Pop();
                        Functions.Push(f);
                    }
                    break;
                // Expression-bodied form: a non-void function returns the expression, while a void
                // one evaluates it and then returns nothing.
                case 14://function_with_args_exp
                    {
                        var f = new Function();
                        f.IsPrivate = Modifiers.Pop();
                        f.Name = FunctionNames.Pop();
                        f.Arguments = FuncArgList.Pop();
                        f.ReturnType = ReturnTypes.Pop();
                        if (f.ReturnType is VoidTypeNode)
                        {
                            f.Body = new CodeBlock(Operators.Pop(), new ReturnExpression(null));
                        }
                        else
                            f.Body = new CodeBlock(new ReturnExpression(Operators.Pop()));
                        Functions.Push(f);
                    }
                    break;
                case 15: //function
                    {
                        var f = new Function();
                        f.Name = FunctionNames.Pop();
                        f.Arguments = FuncArgList.Pop();
                        f.ReturnType = ReturnTypes.Pop();
                        if (f.ReturnType is VoidTypeNode)
                        {
                            f.Body = new CodeBlock(FunctionBodies.Pop(), new ReturnExpression(null));
                        }
                        else
                            f.Body = FunctionBodies.Pop();
                        Functions.Push(f);
                    }
                    break;
                case 16: //function
                    {
                        var f = new Function();
                        f.Name = FunctionNames.Pop();
                        f.Arguments = FuncArgList.Pop();
                        f.ReturnType = ReturnTypes.Pop();
                        if (f.ReturnType is VoidTypeNode)
                        {
                            f.Body = new CodeBlock(Operators.Pop(), new ReturnExpression(null));
                        }
                        else
                            f.Body = new CodeBlock(new ReturnExpression(Operators.Pop()));
                        Functions.Push(f);
                    }
                    break;
                    
                case 17: Modifiers.Push(false); break;
                case 18: Modifiers.Push(true); break;
                // Rule 19 supplies a void return type, and rule 20 takes the parsed type from
                // Types.
                case 19: ReturnTypes.Push(new VoidTypeNode());break;
                case 20: ReturnTypes.Push(Types.Pop()); break;
                // Pairs the alias from rule 23 with the type on Types.
                case 21:
                    Typedefs.Push(new Typedef(TypeAliases.Pop(), Types.Pop()));
                    break;
                case 22:// use_stmt
                    // The namespace name joins the index's imported namespaces, which calls are
                    // resolved against. The set ignores a duplicate use of the same namespace.
                    ImportedNamespaces.Add(NamespaceNames.Pop());
                    break;
                // Rules 10, 23, 24, 38 and 145 move the next name from Arguments to the stack for
                // its role: namespace, type alias, function name, argument name or variable.
                case 23: TypeAliases.Push(Arguments.Pop()); break;//type
                case 24: FunctionNames.Push(Arguments.Pop()); break;//function_name
                case 25: //arglist
                    FuncArgList.Push(ArgLists.Pop());
                    break;
                case 26: FuncArgList.Push(new List<ArgumentNode>());break;
                case 27: ArgLists.Push(BasicArgLists.Pop());break;
                case 28:
                    ArgLists.Push(new List<ArgumentNode>
                    {
                        FunctionArguments.Pop()
                    }); break;
                // Puts the single argument first and appends the plain list after it. Example:
                // argument a with basic list [b, c] gives [a, b, c].
                case 29:
                    var basic =new List<ArgumentNode>
                       {
                        FunctionArguments.Pop()
                       };
                    basic.AddRange(BasicArgLists.Pop());
                    ArgLists.Push(basic);
                    break;
                // This argument gets a ListTypeNode instead of a parsed type and is registered in
                // TypeManager under its name. Here it forms the whole list; in rule 32 it follows
                // one ordinary argument.
                case 30:
                    {
                        var v = new ArgumentNode();
                        v.Name = ArgNames.Pop();
                        v.ArgType = new ListTypeNode();
                        TypeManager.Add(v.Name, v.ArgType);
                        ArgLists.Push(new List<ArgumentNode>
                        {
                            v
                        }); 
                        break;
                    }
                case 32: //arglist_special
                    {
                        var v = new ArgumentNode();
                        v.Name = ArgNames.Pop();
                        v.ArgType = new ListTypeNode();
                        TypeManager.Add(v.Name, v.ArgType);
                        ArgLists.Push(new List<ArgumentNode>
                       {
                        FunctionArguments.Pop(),v
                       }); break;
                    }
                // Rule 35 opens a plain argument list and rule 34 appends to the one on top, so
                // arguments are added in the order their rules fire.
                case 34: //basic_args
                    BasicArgLists.Peek().Add(FunctionArguments.Pop());
                    break;
                case 35:
                    BasicArgLists.Push(new List<ArgumentNode>
                    {
                        FunctionArguments.Pop()
                    }); break;
                // Each ordinary argument's type is recorded in TypeManager as soon as the argument
                // is built, before the function itself exists.
                case 36://function_argument
                    {
                        var f = new ArgumentNode();
                        f.Name = ArgNames.Pop();
                        f.ArgType = Types.Pop();
                        FunctionArguments.Push(f);
                        TypeManager.Add(f.Name, f.ArgType);

                    }
                    break;
                case 38:// VARIABLE
                    ArgNames.Push(Arguments.Pop());
                    break;
                // Every built-in type goes through IntegralTypes first; this rule moves it to
                // Types.
                case 39: //bottomtype
                    Types.Push(IntegralTypes.Pop());
                    break;
                // Type names are plain strings. "string", "list", "map", "time" and the rest all
                // use IntegralTypeNode rather than separate node classes.
                case 42: IntegralTypes.Push(new IntegralTypeNode("int8")); break;
                case 43: IntegralTypes.Push(new IntegralTypeNode("int16")); break;
                case 44: IntegralTypes.Push(new IntegralTypeNode("int32")); break;
                case 45: IntegralTypes.Push(new IntegralTypeNode("int64")); break;
                case 46: IntegralTypes.Push(new IntegralTypeNode("uint8")); break;
                case 47: IntegralTypes.Push(new IntegralTypeNode("uint16")); break;
                case 48: IntegralTypes.Push(new IntegralTypeNode("uint32")); break;
                case 49: IntegralTypes.Push(new IntegralTypeNode("uint64")); break;
                case 50: IntegralTypes.Push(new IntegralTypeNode("string"));break;
                case 51: IntegralTypes.Push(new IntegralTypeNode("bool")); break;
                case 52: IntegralTypes.Push(new IntegralTypeNode("any"));break;
                case 53: IntegralTypes.Push(new IntegralTypeNode("list"));break;
                case 54: IntegralTypes.Push(new IntegralTypeNode("vector"));break;
                case 55: IntegralTypes.Push(new IntegralTypeNode("map"));break;
                case 56: IntegralTypes.Push(new IntegralTypeNode("time"));break;
                // Rule 58 closes a block from CodeBlocks, rule 57 makes it a function body, and
                // rule 63 lets it stand as a statement. Rules 59 and 60 both push CodeBlock.Empty
                // for an empty block.
                case 57://==wrap_composite_operator==
                        FunctionBodies.Push(CompositeOperators.Pop());
                        break;
                case 58://wrap_composite_operators
                    CompositeOperators.Push(CodeBlocks.Pop());break;
                case 59:
                case 60://empty_composite
                    CompositeOperators.Push(CodeBlock.Empty); break;
                // Rule 62 opens a block with its first statement, and rule 61 appends each later
                // statement to the block on top.
                case 61:
                    CodeBlocks.Peek().Items.Add(Operators.Pop());break;
                    
                case 62:
                    CodeBlocks.Push(new CodeBlock(Operators.Pop()));break;
                    
                case 63:
                    Operators.Push(CompositeOperators.Pop());break;
                case 64://if_else
                    {
                        // The else branch was reduced last, so it is popped first, and the then
                        // branch comes off second.
                        var cond = Expressions.Pop();
                        var elseBranch = Operators.Pop();
                        var thenBranch = Operators.Pop();
                        Operators.Push(new IfExpression(cond, thenBranch, elseBranch));
                    }
                    break;
                case 65://if
                    {
                        var cond = Expressions.Pop();
                        var thenBranch = Operators.Pop();
                        Operators.Push(new IfExpression(cond, thenBranch));
                    }
                    break;
                // Lowers a foreach without a declared type into a while loop. A fresh temporary
                // receives the result of calling "mfi" on the collection. The loop runs while the
                // temporary is not null, and each pass assigns Deref of the temporary to the loop
                // variable, then runs the body. Here and throughout this switch, an Assign node
                // takes the value first and the target second.
                case 66: //foreach
                    {
                        var collection = Op15.Pop();
                        var loop = Operators.Pop();
                        var identifier = Variables.Pop();
                        // The temporary's name is then passed to Query to get the expression that
                        // every node below uses for it.
                        var iterator = NewLocalVariable();

                        var v1 = TypeManager.Query(iterator);
                        var blk = new CodeBlock(
                            new OperatorExpression(
                                    FunctionKind.Assign,
                                    new CallExpression(new ValueExpression("mfi",new IntegralTypeNode("auto")), collection),
                                    v1));
                        var block = new CodeBlock(
                                new OperatorExpression(FunctionKind.Assign,new OperatorExpression(FunctionKind.Deref,v1),new VariableExpression(identifier)));

                        block.Items.Add(loop);

                        blk.Items.Add(new WhileExpression(
                                                            new OperatorExpression(FunctionKind.Not,
                                                                new OperatorExpression(FunctionKind.Equals,
                                                                                    v1,
                                                                                    new ValueExpression("null",new IntegralTypeNode("auto")))),
                                                                 block));Operators.Push(blk);
                    }
                    break;
                case 67://foreach
                    {
                        // This lowers an indexed foreach. It stores the collection in a temporary,
                        // sets the index temporary to uint32 0, and stores the Length in a third
                        // temporary. It loops while index < length, and each pass assigns the
                        // element Get(collection, index) to the loop variable, runs the body and
                        // then increments the index.
                        var type = Types.Pop();
                        var identifier = Variables.Pop();
                        var loop = Operators.Pop();
                        var collection = Op15.Pop();

                        // The loop variable gets the declared type. The three temporaries get
                        // consecutive names, for example "@5", "@6" and "@7" when VarCounter was
                        // 4.
                        TypeManager.Add(identifier, type);
                        var items = NewLocalVariable();
                        var index = NewLocalVariable();
                        var length = NewLocalVariable();
                        var v1 = TypeManager.Query(items);
                        var v2 = TypeManager.Query(index);
                        var v3 = TypeManager.Query(length);
                        var block = new CodeBlock(
                            new OperatorExpression(FunctionKind.Assign, collection, v1));
                            block.Items.Add(new OperatorExpression(FunctionKind.Assign,
                                                                new ValueExpression("0", new IntegralTypeNode("uint32")),
                                                                v2));
                        block.Items.Add(new OperatorExpression(FunctionKind.Assign,
                                                                    new OperatorExpression(FunctionKind.Length,v1),
                                                                    v3));
                        var blk = new CodeBlock(
                            new OperatorExpression(FunctionKind.Assign, new OperatorExpression(FunctionKind.Get,v1,v2),new VariableExpression(identifier)));
                        blk.Items.Add(loop);
                        // The increment assigns IncPrefix(index) back to the index, the same shape
                        // rule 123 builds.
                        blk.Items.Add(new OperatorExpression(FunctionKind.Assign,
                            new OperatorExpression(FunctionKind.IncPrefix, v2), v2));

                        block.Items.Add(new WhileExpression(
                            new OperatorExpression(FunctionKind.Less,
                                v2,v3),
                            blk)); 
                        Operators.Push(block);
                    }
                    break;
                // Lowers a for loop: assign start to the loop variable, then while cond holds, run
                // the body followed by step. Step and cond both come from Op14, and step is popped
                // first because it was pushed last.
                case 68://for
                    {
                        var type = Types.Pop();
                        var identifier = Variables.Pop();
                        var loop = Operators.Pop();
                        var step = Op14.Pop();
                        var cond = Op14.Pop();
                        var start = Op15.Pop();

                        TypeManager.Add(identifier, type);
                        var block = new CodeBlock(
                            new OperatorExpression(FunctionKind.Assign,
                                                    start,
                                                    new VariableExpression(identifier)));
                        // The body goes before the step inside the loop block, so the step runs
                        // after each pass.
                        var floop = new CodeBlock(loop);
                        floop.Items.Add(step);

                        block.Items.Add(new WhileExpression(cond, floop));
                        Operators.Push(block);
                    }
                    break;
                // Like rule 68, but the body also comes from Op14. The three pops take step, body
                // and cond, the reverse of their push order. Here the start value is assigned to
                // TypeManager.Query(identifier) instead of a new VariableExpression.
                case 69://cfor
                    {
                        var type = Types.Pop();
                        var identifier = Variables.Pop();
                        var step = Op14.Pop();
                        var loop = Op14.Pop();
                        var cond = Op14.Pop();
                        var start = Op15.Pop();

                        TypeManager.Add(identifier, type);
                        var block = new CodeBlock(
                            new OperatorExpression(FunctionKind.Assign,
                                                    start,
                                                    TypeManager.Query(identifier)));
                        var floop = new CodeBlock(loop);
                        floop.Items.Add(step);
                        block.Items.Add(new WhileExpression(cond, floop));
                        Operators.Push(block);
                    }
                    break;
                // Four Op14 values come off as step, body, pre and cond. Each pass of the loop
                // runs pre, then the body, then step.
                case 70://scfor
                    {
                        var type = Types.Pop();
                        var identifier = Variables.Pop();
                        var step = Op14.Pop();
                        var loop = Op14.Pop();
                        var pre = Op14.Pop();
                        var cond = Op14.Pop();
                        var start = Op15.Pop();

                        TypeManager.Add(identifier, type);
                        var block = new CodeBlock(
                            new OperatorExpression(FunctionKind.Assign,
                                                    start,
                                                    TypeManager.Query(identifier)));
                        var floop = new CodeBlock(pre);
                        floop.Items.Add(loop);
                        floop.Items.Add(step);
                        block.Items.Add(new WhileExpression(cond, floop));
                        Operators.Push(block);
                    }
                    break;
                case 71: //while
                    {
                        var expr = Op15.Pop();
                        var loop = Operators.Pop();
                        Operators.Push(new WhileExpression(expr, loop));
                        break;
                    }
                // DoExpression takes the condition first and the body second.
                case 72://do_while
                    {
                        Operators.Push(new DoExpression(Op15.Pop(), Operators.Pop()));
                        break;
                    }
                // The value switched on comes from Op15. The case list built by rules 147 and 146
                // comes from CaseList.
                case 73://switchexpr
                    {
                        Operators.Push(new SwitchExpression(Op15.Pop(), CaseList.Pop()));
                        break;
                    }
                case 74://caselist
                        break;
                case 75://case
                        break;
                case 76:
                    Operators.Push(new ReturnExpression(Op15.Pop()));
                    break;
                case 77://void_return
                    Operators.Push(new ReturnExpression(null));
                    break;
                // Rule 78 turns a full expression into a statement part, and rule 172 later moves
                // it from Expressions to Operators.
                case 78://expression
                    Expressions.Push(Op15.Pop());
                    break;
                // AssigmentExpression takes the target first and the value second, the opposite of
                // an Assign node.
                case 79://assigment
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v, Op15.Pop()));
                    }break;
                // Compound assignments rewrite the variable as op(value, variable), with the
                // right-hand expression as the first operand. Example: rule 81 with variable x and
                // value 3 builds AssigmentExpression(x, Sub(3, x)).
                case 80://addexpression
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Add, Op15.Pop(), v)));
                    }break;
                case 81://single build Sub
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Sub, Op15.Pop(), v)));
                    }break;
                case 82://single build Mul
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Mul, Op15.Pop(),  v)));
                    }break;
                case 83://single build Div
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Div,  Op15.Pop(),  v)));
                    }break;
                case 84: //single build Mod
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Mod,  Op15.Pop(),  v)));
                    }break;
                case 85://single build LHS
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Lhs,  Op15.Pop(),  v)));
                    }break;
                case 86://single build RHS
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Rhs,  Op15.Pop() , v)));
                    }break;
                case 87://single build BitAnd
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.BitAnd, Op15.Pop(), v)));
                    }break;
                case 88://single build BitOr
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.BitOr,  Op15.Pop(), v)));
                    }break;
                case 89://single build Xor
                    {
                        var v = TypeManager.Query(Variables.Pop());
                        Expressions.Push(new AssigmentExpression(v,
                            new OperatorExpression(FunctionKind.Xor,  Op15.Pop(),  v)));
                    }break;
                // Lifts an Op14 value to a full expression.
                case 90: //condexpr
                    Op15.Push(Op14.Pop());    
                    break;
                // Both branches sit on Op14 with whenFalse on top, so whenFalse is popped before
                // whenTrue. The condition comes from Op15.
                case 91://if_expr
                    {
                        var expr = Op15.Pop();
                        var whenFalse = Op14.Pop();
                        var whenTrue = Op14.Pop();
                        Op15.Push(new IfExpression(expr, whenTrue, whenFalse));
                    }
                    break;
                // Builds: if check equals null then fallback, else check. The same check
                // expression object is placed in both the comparison and the else branch.
                case 92:
                    {
                        var fallback = Op14.Pop();
                        var check = Op14.Pop();
                        Op15.Push(new IfExpression(
                                        new OperatorExpression(
                                            FunctionKind.Equals, check, new ValueExpression("null", new IntegralTypeNode("any"))),
                                        fallback,
                                        check));
                    }
                    break;
                case 93://car
                    Op14.Push(Op13.Pop());
                    break;
                case 94: //car_add
                    // At this level and at rule 96 the operands are passed left first, then
                    // right.
                    Op14.Push(new OperatorExpression(FunctionKind.Add, Op14.Pop(), Op13.Pop()));
                    break;
                case 95://cdr
                    Op13.Push(Op12.Pop());
                    break;
                case 96://cdr_mul
                    Op13.Push(new OperatorExpression(FunctionKind.Mul, Op13.Pop(), Op12.Pop()));
                    break;
                case 97://cb
                    Op12.Push(Op11.Pop());
                    break;
                    
                case 98://cb
                    Op12.Push(new OperatorExpression(FunctionKind.BitOr, Op11.Pop(), Op12.Pop()));
                    break;
                case 99://cc
                    Op11.Push(Op10.Pop());
                    break;
                case 100://cc_xor
                    Op11.Push(new OperatorExpression(FunctionKind.BitXor, Op11.Pop(), Op10.Pop()));
                    break;
                case 101://cd
                    Op10.Push(Op9.Pop());
                    break;
                case 102://cd_and
                    Op10.Push(new OperatorExpression(FunctionKind.BitAnd, Op10.Pop(), Op9.Pop()));
                    break;
                case 103://ce
                    Op9.Push(Op8.Pop());
                    break;
                case 104://ce_eq
                    Op9.Push(new OperatorExpression(FunctionKind.Equals, Op9.Pop(), Op8.Pop()));
                    break;
                // Not-equal has no node of its own; it is built as Not(Equals(a, b)).
                case 105://ce_not_eq
                    Op9.Push(new OperatorExpression(FunctionKind.Not,
                        new OperatorExpression(FunctionKind.Equals, Op9.Pop(), Op8.Pop())));
                   
                    break;
                case 106://cea
                    Op8.Push(Op7.Pop());
                    break;
                case 107://cea_less
                    Op8.Push(new OperatorExpression(FunctionKind.Less, Op8.Pop(), Op7.Pop()));
                    break;
                case 108://cea_more
                    Op8.Push(new OperatorExpression(FunctionKind.Greater, Op8.Pop(), Op7.Pop()));
                    break;
                case 109://cea_less_or_eq
                    Op8.Push(new OperatorExpression(FunctionKind.LessOrEqual, Op8.Pop(), Op7.Pop()));
                    break;
                case 110://cea_more_or_eq
                    Op8.Push(new OperatorExpression(FunctionKind.GreaterOrEqual, Op8.Pop(), Op7.Pop()));
                    break;
                case 111://cef
                    Op7.Push(Op6.Pop());
                    break;
                case 112://cef_shl
                    Op7.Push(new OperatorExpression(FunctionKind.Lhs, Op6.Pop(), Op7.Pop()));
                    break;
                case 113://cef_shr
                    Op7.Push(new OperatorExpression(FunctionKind.Rhs, Op6.Pop(), Op7.Pop()));
                    break;
                case 114://cfa
                    Op6.Push(Op5.Pop());
                    break;
                case 115://cfa_add   
                    Op6.Push(new OperatorExpression(FunctionKind.Add, Op5.Pop(), Op6.Pop()));
                    break;
                case 116://cfa_sub
                    Op6.Push(new OperatorExpression(FunctionKind.Sub, Op5.Pop(), Op6.Pop()));
                    break;
                case 117://cfb
                    Op5.Push(Op4.Pop());
                    break;
                case 118://cfb_mul
                    Op5.Push(new OperatorExpression(FunctionKind.Mul, Op4.Pop(), Op5.Pop()));
                    break;    
                case 119://cfb_div
                    Op5.Push(new OperatorExpression(FunctionKind.Div, Op4.Pop(), Op5.Pop()));
                    break;
                case 120://cfb_mod
                    Op5.Push(new OperatorExpression(FunctionKind.Mod, Op4.Pop(), Op5.Pop()));
                    break;
                case 121://cfc
                    Op4.Push(Op3.Pop());
                    break;
                case 122://cfc_not
                    Op4.Push(new OperatorExpression(FunctionKind.Not, Op3.Pop()));
                    break;
                // Prefix increment assigns IncPrefix(x) back to x. The assignment node is what the
                // enclosing expression uses.
                case 123://cfc_incp
                        {
                            var id = TypeManager.Query(Variables.Pop());
                            Op4.Push(new OperatorExpression(FunctionKind.Assign,
                                new OperatorExpression(FunctionKind.IncPrefix, id),
                                id));
                        }
                    break;
                case 124://cfc_decp
                        {
                            var id = TypeManager.Query(Variables.Pop());
                            Op4.Push(new OperatorExpression(FunctionKind.Assign,
                                new OperatorExpression(FunctionKind.DecPrefix, id), id));
                        }
                    break;
                // The cast becomes a call to a function named after the target type, with the
                // operand as its argument; see GetCastFunction.
                case 125://cfc_cast
                    Op4.Push(new CallExpression(GetCastFunction(Types.Pop()), Op3.Pop()));
                    break;
                case 126://cfd
                    Op3.Push(Op2.Pop());
                    break;
                // Postfix increment becomes a block. The block copies x into the fixed temporary
                // "@incdec", increments x, and places the temporary last, holding the value x had
                // before. Every postfix increment and decrement uses that same name.
                case 127://cfd_incs
                        {
                            var v = TypeManager.Query("@incdec");
                            var id = TypeManager.Query(Variables.Pop());

                            var block = new CodeBlock(new OperatorExpression(FunctionKind.Assign,id,v));
                            block.Items.Add(new OperatorExpression(FunctionKind.Assign,
                                    new OperatorExpression(FunctionKind.IncPrefix, id),id));

                            block.Items.Add(v);
                            Op3.Push(block);
                        }
                    break;
                case 128://cfd_decs
                        {
                            var v = TypeManager.Query("@incdec");
                            var id = TypeManager.Query(Variables.Pop());

                            var block = new CodeBlock(new OperatorExpression(FunctionKind.Assign, id, v));
                            block.Items.Add(new OperatorExpression(FunctionKind.Assign,
                                    new OperatorExpression(FunctionKind.DecPrefix, id), id));

                            block.Items.Add(v);
                            Op3.Push(block);
                        }
                    break;
                // Member access is resolved by MakePointPair from the object on Op3 and the member
                // on Op2.
                case 129://point_pair
                    Op3.Push(MakePointPair(Op3.Pop(), Op2.Pop()));
                    break;
                case 130://cfe
                    Op2.Push(Op1.Pop());
                    break;
                // Calls take the callee from Op1 and the parameter list built by rules 141 and
                // 140. Rule 132 supplies an empty list instead.
                case 131://cfe_call
                    Op2.Push(new CallExpression(Op1.Pop(), ParamLists.Pop()));
                    break;
                case 132://cfe_emptycall
                    Op2.Push(new CallExpression(Op1.Pop(), new List<IExpression>()));
                    break;
                // Indexing becomes Get(object, index), with the index pushed by rule 139.
                case 133://cfe_index
                    Op2.Push(new OperatorExpression(FunctionKind.Get, Op1.Pop(), Indexes.Pop()));
                    break;
                case 134://cfe_identifier
                    // Identifiers are resolved through TypeManager.Query at the moment this rule
                    // fires, not after the replay.
                    Op1.Push(TypeManager.Query(Arguments.Pop()));
                    break;
                case 135://cfe_enum_identifier
                    break;
                case 136:
                    break;
                case 137://cfe_string
                    Op1.Push(new ConstantStringExpression(Strings.Pop()));
                    break;
                case 138://cfe_null
                    Op1.Push(TypeManager.Query("null")); break;
                case 139://index
                    Indexes.Push(Op15.Pop());
                    break;
                case 140://param_list
                    ParamLists.Peek().Add(Params.Pop());
                    break;
                case 141://param
                        ParamLists.Push(new List<IExpression>
                        {
                            Params.Pop()
                        });
                    break;
                case 142://expr_as_param
                    Params.Push(Op15.Pop());
                    break;
                // A declaration with only a type assigns NewExpression(t) to the variable and
                // registers the type under the variable's name.
                case 143://newvar_with_type
                    {
                        var id = Variables.Pop();
                        var t = Types.Pop();
                        VariableDeclarations.Push(new OperatorExpression(FunctionKind.Assign,new NewExpression(t),new VariableExpression(id)));
                        TypeManager.Add(id, t);
                    }
                    break;
                case 144://newvar_with_expr
                    {
                        var v = Variables.Pop();
                        VariableDeclarations.Push(new OperatorExpression(FunctionKind.Assign,
                            Op15.Pop(), new VariableExpression(v)));
                        TypeManager.Add(v, Types.Pop());
                    }
                    break;
                case 145:
                    Variables.Push(Arguments.Pop());
                    break;
                // Rule 147 starts a case list with the first case and rule 146 appends each later
                // one, so cases keep the order in which their rules fire.
                case 146://case_next
                    CaseList.Peek().Add(Cases.Pop());
                    break;
                case 147://case
                    CaseList.Push(new List<CaseExpression>
                    {
                        Cases.Pop()
                    });
                    break;
                // Extra match values go to the case on top of Cases, which is the one created most
                // recently.
                case 148://case_expr
                    Cases.Peek().Values.Add(CaseConditions.Pop());
                    break;
                case 149://case_code
                    Cases.Push(new CaseExpression(CaseConditions.Pop(), Operators.Pop()));
                    break;
                // A default case is marked by a null condition.
                case 150: //default case
                    Cases.Push(new CaseExpression(null, Operators.Pop()));
                    break;
                case 151://case_expr_as_condition
                    CaseConditions.Push(Op14.Pop());
                    break;
                case 152://foreach_statement
                    break;
                case 153://for_statement
                    break;
                case 154://assigment_statement
                    break;
                case 155://vardecl
                    break;

                    
                case 156:
                    break;
                    
                case 157://obtain_array
                    Op1.Push(new ConstructArrayExpression(InitializerList.Pop().Parameters));
                    break;
                // Rules 158 and 159 both push an empty array construction.
                case 158:
                case 159:
                    Op1.Push(new ConstructArrayExpression(new List<IExpression>()));
                    break;
                // The member name was pushed last, so it pops first. Example: type T and name n
                // are looked up as "<T.n>", while rule 161 with T looks up "<T>".
                case 160://construct_object_named
                    {
                        var name = Arguments.Pop();
                        var type = Arguments.Pop();
                        Op1.Push(TypeManager.Query("<" + type + "." + name + ">"));
                        break;
                    }
                case 161://construct_object
                    Op1.Push(TypeManager.Query("<"+Arguments.Pop() + ">"));
                    break;
                // Rule 163 starts the initializer list with its first element, and rule 162
                // appends each later one.
                case 162://const_list
                    InitializerList.Peek().Parameters.Add(Op14.Pop());
                    break;
                case 163://const_list_enterm
                    InitializerList.Push(new CallParamList(Op14.Pop()));
                    break;

                // Moves a full expression back to the primary level, where the call, index and
                // member rules can use it.
                case 170://logical_expression_temp
                    Op1.Push(Op15.Pop());
                    break;
                case 171://incdec_vec
                        {
                            // Indexed store: builds Set(object, value, index) and assigns it back
                            // to the object. The object comes from Op1, the value from Op15, and
                            // then the index from Indexes.
                            var obj = Op1.Pop();
                            Expressions.Push(new OperatorExpression(FunctionKind.Assign,
                                new OperatorExpression(FunctionKind.Set,
                                    obj, Op15.Pop(), Indexes.Pop()), obj));
                        }
                    break;
                case 172: //operator_from_expression
                    Operators.Push(Expressions.Pop());
                    break;
                // Same as rule 143, but the declaration goes straight to Operators as a statement.
                case 173: //operator_from_newvar_with_type
                        {
                            var id = Variables.Pop();
                            var t = Types.Pop();
                            Operators.Push(new OperatorExpression(FunctionKind.Assign, new NewExpression(t), 
                                                                                    new VariableExpression(id)));
                            TypeManager.Add(id, t);
                        }
                    break;
                case 174: //operator_from_newvar_with_expr
                        {
                            var v = Variables.Pop();
                            Operators.Push(new OperatorExpression(FunctionKind.Assign, Op15.Pop(), new VariableExpression(v)));
                            TypeManager.Add(v, Types.Pop());
                        }
                    break;
                case 175://on_new_line
                    break;

                case 176: Construction.Push(null);//trash single
                    break;
                case 177://float
                    IntegralTypes.Push(new IntegralTypeNode("float")); break;
                case 178://double
                    IntegralTypes.Push(new IntegralTypeNode("double")); break;
                case 179://message
                    // A message initializer takes the message expression from Op3 and its
                    // parameters from MessageParamList; rule 181 uses an empty list instead.
                    IntegralTypes.Push(new IntegralTypeNode("message")); break;
                case 180://new_message
                    Op15.Push(new MessageInitializerExpression(Op3.Pop(), MessageParamList.Pop()));
                    break;
                case 181://new_message_empty
                    Op15.Push(new MessageInitializerExpression(Op3.Pop(), new MessageParamList()));
                    break;
                case 182://message_param_list
                    MessageParamList.Peek().Parameters.Add(MessageParams.Pop());
                    break;
                // Rule 183 starts a parameter list with the first parameter, and rule 182 appends
                // each later one.
                case 183:
                    MessageParamList.Push(new MessageParamList(MessageParams.Pop()));
                    break;
                // Each parameter pairs a name from Arguments with a value from Op15.
                case 184:
                    MessageParams.Push(new MessageParam(Arguments.Pop(), Op15.Pop()));
                    break;
                // An unknown number prints a message and returns without changing any stack, so
                // the replay moves on to the next rule.
                default: global::System.Console.WriteLine("[FATAL] Unsupported rule {0}", number); break;
            }
        }
        #endregion
        #region Helper functions
        /// <summary>
        /// Resolves member-access pairs. A value member named "Length" becomes a Length node
        /// carrying a uint32 type, and any other value member b becomes the call b(a). For a method
        /// call on a named object, the qualified name is tried in Index first. Next it tries a
        /// System name when the object has an integral type; otherwise the function is called with
        /// the object as its first argument. Every other shape stays a Point node.
        /// </summary>
        static IExpression MakePointPair(IExpression lhs, IExpression rhs)
        {
            if (rhs is ValueExpression)
            {
                var expr = (ValueExpression) rhs;
                if (expr.Value == "Length")
                {
                    return new OperatorExpression(FunctionKind.Length, lhs, new IntegralTypeNode("uint32"));

                }
                return new CallExpression(rhs, lhs);
            }

            if (rhs is CallExpression)
            {
                var rhscall = (CallExpression) rhs;
                if (lhs is ValueExpression)
                {
                    var lhsvar = (ValueExpression) lhs;
                    // Example: object M with call f gives "M.f". If Index has it, the object is
                    // not passed as an argument.
                    var fn = lhsvar.Value + "." + rhscall.FunctionName;
                    if (Index.Has(fn))
                        return new CallExpression(new ValueExpression(fn, new IntegralTypeNode("string")),
                            rhscall.Arguments);

                    // When Query returns null, the null-conditional access makes this test false
                    // and the branch is skipped.
                    var type = TypeManager.Query(lhsvar.Value);
                    if (type?.ResultType.Kind == TypeKind.Integral)
                    {
                        var intType = (IntegralTypeNode) type.ResultType;
                        // Example: for type int32 and call f, the name is "System." +
                        // CapitalizeFirstLetter("int32") + ".f".
                        var primitive = "System." + Refactor.CapitalizeFirstLetter(intType.Name) + "." +rhscall.FunctionName;
                        if (Index.Has(primitive))
                        {
                            return new CallExpression(new ValueExpression(primitive, new IntegralTypeNode("String")),
                                TypeManager.Query(lhsvar.Value),rhscall.Arguments);
                        }
                    }

                    // The object is queried again and passed as the first argument, ahead of the
                    // call's own arguments.
                    return new CallExpression(rhscall.Function,
                        TypeManager.Query(lhsvar.Value),
                        rhscall.Arguments);
                }

            }
            return new OperatorExpression(FunctionKind.Point, lhs, rhs);
        }

        /// <summary>
        /// Cast names are "to" plus the type name, lowercased: uint32 gives "touint32" and float
        /// gives "tofloat". Any non-integral target falls back to "toint8".
        /// </summary>
        static IExpression GetCastFunction(ITypeNode x)
        {
            if (x.Kind == TypeKind.Integral)
            {
                var n = (IntegralTypeNode)x;
                return new ValueExpression(("to" + n.Name).ToLower(), new IntegralTypeNode("string"));
            }
            return new ValueExpression("toint8", new IntegralTypeNode("string"));
        }

        static string NewLocalVariable()
        {
            VarCounter++;
            return "@" + VarCounter;
        }
        #endregion
        /// <summary>
        /// After the replay, the list on top of Constructions becomes the root namespace's content.
        /// If Constructions is empty at that point, Pop throws, and Main's catch reports the
        /// failure.
        /// </summary>
        static void BuildObjectModel()
        {
            foreach (var rule in Rules)
            {
                FireRule(rule);
            }
            System.Name = "";
            System.Content = Constructions.Pop();
            System.BuildIndex(Index);
        }

        /// <summary>
        /// Takes the rule file as args[0] and the output path as args[1]. Every further argument
        /// names a library file.
        /// </summary>
        static void Main(string[] args)
        {
            // On .NET Core this registration is required before Encoding.GetEncoding(1251) can be
            // used below.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Segment = new MessagesSegment();
            
            global::System.Console.WriteLine("Loading: {0}", args[0]);
            using (var reader = new BinaryReader(File.OpenRead(args[0])))
            {
                // A fresh stack and list replace the initial field values, so reading starts from
                // empty.
                Arguments = new Stack<string>();
                Rules = new List<int>();
                // File layout: an Int32 rule count and that many Int32 rule numbers come first.
                // Then come two string tables, each an Int32 count followed by entries of an Int32
                // byte length and that many bytes in code page 1251.
                var rc = reader.ReadInt32();
                for (var i = 0; i < rc; i++)
                {
                    Rules.Add(reader.ReadInt32());
                }
                var blen = reader.ReadInt32();
                for (var i = 0; i < blen; i++)
                {
                    var len = reader.ReadInt32();
                    var bytes = reader.ReadBytes(len);
                    // Pushing in read order puts the last string of the table on top, so it is the
                    // first one popped.
                    Arguments.Push(Encoding.GetEncoding(1251).GetString(bytes));
                }

                blen = reader.ReadInt32();
                for (var i = 0; i < blen; i++)
                {
                    var len = reader.ReadInt32();
                    var bytes = reader.ReadBytes(len);
                    Strings.Push(Encoding.GetEncoding(1251).GetString(bytes));
                }
            }
            // Libraries load before BuildObjectModel. Whatever they add to Index is therefore
            // already present when MakePointPair checks Index.Has during the replay.
            if (args.Length > 2)
            {
                for (int i = 2; i < args.Length; i++)
                {
                    LoadLibraryFile(args[i]);
                }
            }
            try
            {
                // messages.hdef is looked for in the output file's directory.
                var dir = Path.GetDirectoryName(Path.GetFullPath(args[1]));
                var localDefs = Path.DirectorySeparatorChar + "messages.hdef";
                if (File.Exists(dir+localDefs))
                {
                    Segment.LoadSegment(MetaTextParser.ParseFile(dir+localDefs, Terminator.Instance, Encoding.GetEncoding(1251)));
                }
                // Steps run in this order: build the model, rebuild the namespace tree, link, and
                // only then generate the assembly text.
                BuildObjectModel();
                Index.RebuildNamespaceTree();
                Index.StaticLink();
                // File.WriteAllText without an encoding argument writes UTF-8, unlike the message
                // file below, which is written in code page 1251.
                var sourceCode = Index.GenerateAsm();
                File.WriteAllText(args[1], sourceCode);
                // Example: output build/app.asm gives build/app.hlib, and the debug file below
                // becomes build/app.hdb.
                var hlib = Path.Combine(dir, Path.GetFileNameWithoutExtension(args[1]) + ".hlib");
                // The segment is saved only when it holds messages, overwriting messages.hdef.
                // This happens after the assembly text has already been written.
                if (!Segment.IsEmpty())
                {
                    global::System.Console.WriteLine("[AI] Writing message segment");
                    File.WriteAllText(dir + localDefs, Segment.DumpSegment(), encoding: Encoding.GetEncoding(1251));
                }
                Index.GenerateLibFile(hlib);
                var pdb = hlib.Replace(".hlib", ".hdb");
                Index.GeneratePdb(pdb);
            }
            catch (System.Exception ex)
            {
                // Any failure during building or writing is printed and ends the run with exit
                // code 1. Files written before the failure remain on disk.
                global::System.Console.WriteLine("[FATAL] Hnc Failed:" + ex.ToString());
                global::System.Environment.ExitCode = 1;
            }
            

        }

        /// <summary>
        /// Library layout: an Int32 entry count, then for each entry a length-prefixed name read by
        /// BinaryReader.ReadString, followed by data that LoadLib reads from the same reader. The
        /// next name is read from wherever LoadLib stops.
        /// </summary>
        static void LoadLibraryFile(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var name = reader.ReadString();
                    var ov = Index.QueryOverloads(name);
                    ov.LoadLib(name, reader);
                }
            }
        }
    }
}
