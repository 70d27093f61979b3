/*
 * Runs the generator end to end on hand-built rule files and checks the assembly text it writes.
 * It also checks the .hdb debug listing, the .hlib library and the messages.hdef file written
 * beside the output. Each test writes rules and identifiers through RuleFile, then runs the
 * generator as a separate process in a fresh temporary folder, so a later run in the same folder
 * sees the files an earlier one left. Earlier .hlib files are passed as library arguments to check
 * linking and reuse. Failure cases read the printed [FATAL] text and the exit code.
 */
using Xunit;
using static Hnc.Tests.RuleFile;

namespace Hnc.Tests;

public class GeneratorTests
{
    /// <summary>
    /// Shared rule run spliced into several larger rule strings below, so each test spells it only
    /// once.
    /// </summary>
    const string Op14 = "134 130 126 121 117 114 111 106 103 101 99 97 95 93";
    const string AddRules = "44 39 20 24 44 39 38 36 35 44 39 38 36 34 27 25 134 130 126 121 117 114 134 130 126 121 117 115 111 106 103 101 99 97 95 93 90 76 62 58 57 15 4 2";
    /// <summary>
    /// Arguments are popped into registers in order, $00 then $01, and pushed back as $01 then $00,
    /// so this text fixes the operand order of add.
    /// </summary>
    const string AddAsm = "private function\tadd\n  local\t2\n  pop\t$00\n  pop\t$01\n  push\t$01\n  push\t$00\n  add\t2\n  return\n";
    // namespace io { public function void print(string s) { trace(s); } public function void print(int32 n) { trace(n); } }
    const string IoRules = "10 17 19 24 50 39 38 36 35 27 25 " + Trace + " 62 58 57 13 4 2 17 19 24 44 39 38 36 35 27 25 " + Trace + " 62 58 57 13 4 1 11 9 3 2";
    /// <summary>
    /// Identifiers are listed in order of use; RuleFile.Write stores them reversed, so this list
    /// reads left to right like the source in the comment above.
    /// </summary>
    const string IoIds = "io print s trace s print n trace n";
    // function message hit(string t) { return new message attack { power: 5, target: t }; }
    const string HitRules = "179 39 20 24 50 39 38 36 35 27 25 134 130 126 " + Id + " 184 183 " + Id + " 184 182 180 76 62 58 57 15 4 2";
    /// <summary>
    /// The literal 5 and the field names also come through the identifier list, in the order the
    /// rules consume them.
    /// </summary>
    const string HitIds = "hit t attack 5 power t target";

    [Fact]
    public void CompilesFunctionWithArgumentsAndWritesAllOutputs()
    {
        var dir = NewFolder();
        Assert.Equal(AddAsm, Compile(dir, "out", AddRules, "add a b a b", []));
        Assert.Equal(0, ExitCode);
        // The listing names each function and, under each overload index (0 here), its argument
        // types one level deeper, in the meta text layout.
        Assert.Equal("add\n  0\n    int32\n    int32\n", File.ReadAllText(Path.Combine(dir, "out.hdb")));
        // Only the existence of the library is checked here; its bytes are compared in the
        // recompile test.
        Assert.True(File.Exists(Path.Combine(dir, "out.hlib")));
    }

    [Fact]
    public void CompilesPublicFunctionWithSystemCallsPostfixIncrementCastAndNotEqual()
    {
        // public function void g(string s, int32 i) { trace(toupper(s)); i++; trace((int32) s != i); }
        var rules = "17 19 24 50 39 38 36 35 44 39 38 36 34 27 25 "
            + "134 134 " + Id + " 142 141 131 126 " + Up + " 142 141 131 126 " + Up + " 78 172 62 "
            + "145 127 " + Up + " 78 172 61 "
            + "134 44 39 134 130 126 125 117 114 111 106 103 134 130 126 121 117 114 111 106 105 101 99 97 95 93 90 142 141 131 126 " + Up + " 78 172 61 "
            + "58 57 13 4 2";
        var asm = Compile(NewFolder(), "out", rules, "g s i trace toupper s i trace s i", []);
        // The postfix i++ copies the old value into the extra register $02 before inc and pushes
        // it back as the statement's value. The cast becomes call toint32, and != is emitted as eq
        // 2 followed by not. Unlike the private functions in other tests, this public function has
        // no private prefix.
        Assert.Equal("function\tg\n  local\t3\n  pop\t$00\n  pop\t$01\n"
            + "  push\t$00\n  toupper\t1\n  trace\t1\n"
            + "  push\t$01\n  pop\t$02\n  push\t$01\n  inc\n  pop\t$01\n  push\t$02\n"
            + "  push\t$00\n  call\ttoint32\n  push\t$01\n  eq\t2\n  not\t\n  trace\t1\n  return\n", asm);
    }

    [Fact]
    public void CompilesNewArraysIndexingLengthCompoundAssignmentTernaryAndNullCoalescing()
    {
        // function int32 h(vector v, int32 i) { vector w; w = [i, 2]; v[i] = w.Length; i += 3; return i ? v[0] : (w ?? v); }
        const string ToOp14 = "121 117 114 111 106 103 101 99 97 95 93";
        var rules = "44 39 20 24 54 39 38 36 35 44 39 38 36 34 27 25 54 39 145 173 62 "
            + "145 " + Op14 + " 163 " + Op14 + " 162 157 130 126 " + Up + " 79 172 61 "
            + "134 " + Id + " 139 134 130 126 134 130 129 " + Up + " 171 172 61 "
            + "145 " + Id + " 80 172 61 "
            + Id + " 134 " + Id + " 139 133 126 " + ToOp14 + " " + Op14 + " " + Op14 + " 92 170 130 126 " + ToOp14 + " 91 76 61 58 57 15 4 2";
        var asm = Compile(NewFolder(), "out", rules, "h v i w w i 2 v i w Length i 3 i v 0 w v", []);
        // A bare declaration gives toarray 0, while [i, 2] pushes its elements last to first
        // before toarray 2. For v[i] = w.Length, the code pushes v, then the value, then the
        // index, and stores the result of set back into v. In the ternary and ??, njump takes the
        // false branch, and the inner conditional's labels l2 and l3 nest inside the outer l0 and
        // l1.
        Assert.Equal("private function\th\n  local\t3\n  pop\t$00\n  pop\t$01\n  toarray\t0\n  pop\t$02\n"
            + "  push\t2\n  push\t$01\n  toarray\t2\n  pop\t$02\n"
            + "  push\t$00\n  push\t$02\n  length\n  push\t$01\n  set\n  pop\t$00\n"
            + "  push\t3\n  push\t$01\n  add\t2\n  pop\t$01\n"
            + "  push\t$01\n  njump\tl1\n  push\t$00\n  push\t0\n  get\n  jump\tl0\nl1:\n"
            + "  push\t$02\n  push\tnull\n  eq\t2\n  njump\tl3\n  push\t$00\n  jump\tl2\nl3:\n  push\t$02\nl2:\nl0:\n  return\n", asm);
    }

    [Fact]
    public void CompilesForeachIfElseAndSwitch()
    {
        var dir = NewFolder();
        // function void f(vector v) { foreach (int32 x in v) trace(x); }
        var asm = Compile(dir, "each", "19 24 54 39 38 36 35 27 25 44 39 145 " + Id + " " + Trace + " 62 58 63 67 62 58 57 15 4 2",
            "f v x v trace x", []);
        // A typed foreach becomes an index loop: $01 holds the vector, $02 the index from 0 and
        // $03 the length, and ls with njump leaves the loop once the index reaches the length.
        // With v, this accounts for all five locals.
        Assert.Equal("private function\tf\n  local\t5\n  pop\t$00\n  push\t$00\n  pop\t$01\n  push\t0\n  pop\t$02\n"
            + "  push\t$01\n  length\n  pop\t$03\nl0:\n  push\t$02\n  push\t$03\n  ls\n  njump\tl1\n"
            + "  push\t$01\n  push\t$02\n  get\n  pop\t$04\n  push\t$04\n  trace\t1\n"
            + "  push\t$02\n  inc\n  pop\t$02\n  jump\tl0\nl1:\n  return\n", asm);

        // function void g(vector v, int32 k) {
        //   foreach (y in v) trace(y);
        //   if (k) trace(k); else trace(v);
        //   switch (k) { case 1: trace(k); case 2, 3: trace(v); default: trace(k); } }
        var rules = "19 24 54 39 38 36 35 44 39 38 36 34 27 25 "
            + "145 " + Id + " " + Trace + " 66 62 "
            + Id + " 78 " + Trace + " " + Trace + " 64 61 "
            + Id + " " + Op14 + " 151 " + Trace + " 149 147 " + Op14 + " 151 " + Trace + " 149 " + Op14 + " 151 148 146 "
            + Trace + " 150 146 73 61 58 57 15 4 2";
        asm = Compile(dir, "flow", rules, "g v k y v trace y k trace k trace v k 1 trace k 2 trace v 3 trace k", []);
        // An untyped foreach instead calls mfi and walks with deref until the iterator equals
        // null. The switch value is copied once into $04. Each case gets a test label and a body
        // label: case 1 uses njump to the next test, while each value of case 2, 3 uses cjump to
        // the shared body. When no value matches, control jumps to the default's label.
        Assert.Equal("private function\tg\n  local\t5\n  pop\t$00\n  pop\t$01\n"
            + "  push\t$00\n  call\tmfi\n  pop\t$02\nl0:\n  push\t$02\n  push\tnull\n  eq\t2\n  not\t\n  njump\tl1\n"
            + "  push\t$02\n  deref\n  pop\t$03\n  push\t$03\n  trace\t1\n  jump\tl0\nl1:\n"
            + "  push\t$01\n  njump\tl3\n  push\t$01\n  trace\t1\n  jump\tl2\nl3:\n  push\t$00\n  trace\t1\nl2:\n"
            + "  push\t$01\n  pop\t$04\nl4:\n  push\t$04\n  push\t1\n  eq\t2\n  njump\tl5\nl4body:\n  push\t$01\n  trace\t1\n"
            + "l5:\n  push\t$04\n  push\t2\n  eq\t2\n  cjump\tl5body\n  push\t$04\n  push\t3\n  eq\t2\n  cjump\tl5body\n  jump\tl6\n"
            + "l5body:\n  push\t$00\n  trace\t1\nl6:\nl6body:\n  push\t$01\n  trace\t1\n  return\n", asm);
    }

    [Fact]
    public void LinksThroughUseAndLibraryOverloads()
    {
        var dir = NewFolder();
        // Builds io.hlib first; the main run links against it by naming it as a library argument.
        Compile(dir, "io", IoRules, IoIds, []);
        // namespace a { public function void f() { } } use a;
        // function void main(int32 k) { f(); io.print("hi"); io.print(k); }
        var rules = "10 17 19 24 26 60 57 13 4 2 11 9 3 2 10 22 19 24 44 39 38 36 35 27 25 "
            + "134 132 126 " + Up + " 78 172 62 "
            + "134 130 126 134 137 130 126 " + Up + " 142 141 131 129 " + Up + " 78 172 61 "
            + "134 130 126 134 " + Id + " 142 141 131 129 " + Up + " 78 172 61 58 57 15 4 1";
        var asm = Compile(dir, "main", rules, "a f a main k f io print io print k", ["hi"], "io.hlib");
        // Through use a, the call f() resolves to a.f. Of the two io.print overloads, the int32
        // one is called as io.print@1, its overload index in the library, while the string one
        // keeps the plain name.
        Assert.Equal("function\ta.f\n  return\nprivate function\tmain\n  local\t1\n  pop\t$00\n  call\ta.f\n"
            + "  push\t\"hi\"\n  call\tio.print\n  push\t$00\n  call\tio.print@1\n  return\n", asm);
    }

    [Fact]
    public void MethodOnTypedVariableLinksToSystemTypeThroughScall()
    {
        var dir = NewFolder();
        // namespace System { namespace Int32 { public function int32 f(int32 x) { return x; } } }
        Compile(dir, "sys", "10 10 17 44 39 20 24 44 39 38 36 35 27 25 " + Id + " 76 62 58 57 13 4 2 11 9 3 2 11 9 3 2", "System Int32 f x x", []);
        // function int32 main(int32 k) { return k.f(); }
        var asm = Compile(dir, "main", "44 39 20 24 44 39 38 36 35 27 25 134 130 126 134 132 129 " + Up + " 76 62 58 57 15 4 2", "main k k f", [], "sys.hlib");
        // Calling k.f() on an int32 variable resolves to f in namespace System.Int32 from sys.hlib
        // and is emitted as scall, with k pushed as its argument.
        Assert.Equal("private function\tmain\n  local\t1\n  pop\t$00\n  push\t$00\n  scall\tSystem.Int32.f\n  return\n", asm);
    }

    [Fact]
    public void LibraryFileIsReadBackAndItsFunctionsAreNotEmittedAgain()
    {
        var dir = NewFolder();
        Compile(dir, "io", IoRules, IoIds, []);
        // function void main(int32 k) { print(k); }: io is imported by the library itself.
        var asm = Compile(dir, "main", "19 24 44 39 38 36 35 27 25 " + Trace + " 62 58 57 15 4 2", "main k print k", [], "io.hlib");
        // Only main is emitted, because io.print comes from the library.
        Assert.Equal("private function\tmain\n  local\t1\n  pop\t$00\n  push\t$00\n  call\tio.print@1\n  return\n", asm);
        // The debug listing still records both library overloads of io.print before main.
        Assert.Equal("io.print\n  0\n    string\n  1\n    int32\nmain\n  0\n    int32\n", File.ReadAllText(Path.Combine(dir, "main.hdb")));
    }

    [Fact]
    public void RecompileRewritesDebugListingAndLibraryWhole()
    {
        var dir = NewFolder();
        // add, then function void nop() { }
        Compile(dir, "out", AddRules + " 19 24 26 60 57 15 4 1", "add a b a b nop", []);
        Assert.Contains("nop", File.ReadAllText(Path.Combine(dir, "out.hdb")));
        // The second compile drops nop, so the listing must hold add alone; the file is rewritten,
        // not appended to.
        Compile(dir, "out", AddRules, "add a b a b", []);
        Assert.Equal("add\n  0\n    int32\n    int32\n", File.ReadAllText(Path.Combine(dir, "out.hdb")));
        var fresh = NewFolder();
        Compile(fresh, "out", AddRules, "add a b a b", []);
        // The rewritten library must match, byte for byte, one built in an empty folder, so
        // nothing of nop survives.
        Assert.Equal(File.ReadAllBytes(Path.Combine(fresh, "out.hlib")), File.ReadAllBytes(Path.Combine(dir, "out.hlib")));
    }

    [Fact]
    public void MessagesKeepTheirNumbersAcrossRunsBesideAnOutputWithoutFolder()
    {
        var dir = NewFolder();
        // The message file lands in the working directory because the output name has no folder
        // part.
        var defs = Path.Combine(dir, "messages.hdef");
        var asm = Compile(dir, "prog", HitRules, HitIds, []);
        // The message is built from template 0, and only the non-constant field target is set at
        // run time, through lds with its quoted name. The constant power 5 stays in the template,
        // as the next line shows.
        Assert.Contains("  message\t0\n  push\t$00\n  lds\t\"target\"\n  set\n  return\n", asm);
        Assert.Equal("attack 1\n  power 5\n", File.ReadAllText(defs));
        Assert.True(File.Exists(Path.Combine(dir, "prog.hlib")) && File.Exists(Path.Combine(dir, "prog.hdb")));

        // An identical second run must give the same assembly and leave the file unchanged,
        // because an equal template is found again instead of being added.
        Assert.Equal(asm, Compile(dir, "prog", HitRules, HitIds, []));
        Assert.Equal("attack 1\n  power 5\n", File.ReadAllText(defs));

        // function message miss() { return new message attack { power: 0 }; }
        asm = Compile(dir, "prog", HitRules + " 179 39 20 24 26 134 130 126 " + Id + " 184 183 180 76 62 58 57 15 4 1",
            HitIds + " miss attack 0 power", []);
        Assert.Contains("  message\t0\n", asm);
        // hit keeps number 0, while miss's template differs in its power value and is appended as
        // number 1.
        Assert.Contains("  message\t1\n  return\n", asm);
        Assert.Equal("attack 1\n  power 5\nattack 1\n  power 0\n", File.ReadAllText(defs));
    }

    [Fact]
    public void BadlyIndentedMessageSegmentEndsTheRun()
    {
        var dir = NewFolder();
        // power is indented three levels under a top-level line, past its parent, so the parser
        // reports it to the terminator, which throws.
        File.WriteAllText(Path.Combine(dir, "messages.hdef"), "attack 1\n      power 5\n");
        Write(Path.Combine(dir, "out.rules"), HitRules, HitIds);
        Assert.Contains("[FATAL] Hnc Failed:", Run(dir, "out.rules", "out.asm"));
        // No assembly file is written when the run fails.
        Assert.False(File.Exists(Path.Combine(dir, "out.asm")));
    }

    [Fact]
    public void ReportsUnknownRulesAndStacksRunEmpty()
    {
        var dir = NewFolder();
        Write(Path.Combine(dir, "unknown.rules"), "999 " + AddRules, "add a b a b");
        // An unknown rule is reported with its number.
        Assert.Contains("[FATAL] Unsupported rule 999", Run(dir, "unknown.rules", "unknown.asm"));
        // A lone rule with no identifiers leaves the generator's stacks empty, which shows up only
        // as a general failure.
        Write(Path.Combine(dir, "empty.rules"), "39", "");
        Assert.Contains("[FATAL] Hnc Failed:", Run(dir, "empty.rules", "empty.asm"));
        // ExitCode holds the exit code of the last run.
        Assert.Equal(1, ExitCode);
    }
}
