/*
 * Holds the overloads sharing one qualified name and turns their position into labels: variant 0
 * is the plain name and variant i is "name@i". GenerateAsm and SelectOverload use the same
 * numbering, so calls linked by SelectOverload match the emitted function labels. GenerateLib and
 * LoadLib write and read the argument signatures in one binary layout, and LoadLib skips variants
 * matching an existing one. GeneratePdb lists each variant's integral argument types as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalnovel.Model;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class OverloadGroup
    {
        public string Name { get; set; }
        public List<Function> Variants { get; set; }

        public OverloadGroup()
        {
            Variants=new List<Function>();
        }

        /// <summary>
        /// Imported variants emit nothing but still use up their index, so the remaining labels
        /// stay aligned with SelectOverload; Variants must not be empty.
        /// </summary>
        public string GenerateAsm()
        {
            var s = "";
            if (!Variants[0].IsImported)
            {
                if (Variants[0].IsPrivate) s += "private ";
                s += "function\t" + Name + "\n";
                s += Variants[0].GenerateAsm();
            }

            int i = 1;
            for (; i < Variants.Count; i++)
            {
                if (!Variants[i].IsImported)
                {
                    if (Variants[i].IsPrivate) s += "private ";
                    s += "function\t" + Name + "@" + i + "\n";
                    s += Variants[i].GenerateAsm();
                }
            }

            return s;
        }

        internal void StaticLink(FunctionsIndex index)
        {
            foreach (var v in Variants)
            {
                if (v.IsImported) continue;
                v.StaticLink(index);
            }
        }

        /// <summary>
        /// Returns the label of the first variant that accepts the arguments; if the third one
        /// matches first the result is "Name@2". With no match the plain name is returned.
        /// </summary>
        internal string SelectOverload(List<IExpression> list)
        {
            int i = 0;
            foreach (var f in Variants)
            {
                if (f.CanBeEvaluatedWith(list))
                {
                    if (i == 0) return Name;
                    return Name + "@" + i;
                }

                i++;
            }

            return Name;
        }

        /// <summary>
        /// Layout: group name, Int32 variant count, then per variant an Int32 argument count and
        /// per argument an Int32 type code, followed by the type name when the type is an Entity. A
        /// variant with null Arguments is written as zero arguments.
        /// </summary>
        internal void GenerateLib(BinaryWriter w)
        {
            w.Write(Name);
            w.Write(Variants.Count);
            foreach (var f in Variants)
            {
                if (f.Arguments != null)
                {
                    w.Write(f.Arguments.Count);
                    foreach (var arg in f.Arguments)
                    {
                        // A ContainerTypeNode also encodes as 1, so its name follows too.
                        w.Write(EncodeArgType(arg.ArgType));
                        if (arg.ArgType is Entity named) w.Write(named.Name);
                    }
                }
                else w.Write(0);
            }
        }

        /// <summary>
        /// The group name is read by the caller and passed in; code 0 becomes a list argument and
        /// any other code reads a type name for an integral argument, with the argument's index as
        /// its second value.
        /// </summary>
        internal void LoadLib(string name, BinaryReader r)
        {
            Name = name;
            var len = r.ReadInt32();
            for (int i = 0; i < len; i++)
            {
                var f = new Function(name);
                var na = r.ReadInt32();
                for (int j = 0; j < na; j++)
                {
                    var type = r.ReadInt32();
                    if (type == 0)
                    {
                        f.Arguments.Add(new ArgumentNode(new ListTypeNode(), j));
                    }
                    else
                    {
                        f.Arguments.Add(new ArgumentNode(new IntegralTypeNode(r.ReadString()), j));
                    }
                }

                AddVariant(f);
            }
        }

        /// <summary>
        /// Duplicates by signature are dropped, so loading the same library twice adds no extra
        /// variants.
        /// </summary>
        private void AddVariant(Function f)
        {
            foreach (var v in Variants)
            {
                if (IsEqual(v, f)) return;
            }

            Variants.Add(f);
        }

        /// <summary>
        /// Variants match when argument counts, return types and each argument's name and type are
        /// equal.
        /// </summary>
        private bool IsEqual(Function f1, Function f2)
        {
            if (f1.Arguments.Count != f2.Arguments.Count) return false;

            if (!IsEqual(f1.ReturnType, f2.ReturnType)) return false;
            for (int i = 0, cnt = f1.Arguments.Count; i < cnt; i++)
            {
                if (!IsEqual(f1.Arguments[i], f2.Arguments[i])) return false;
            }

            return true;
        }

        private bool IsEqual(ArgumentNode a1, ArgumentNode a2)
        {
            if (a1.Name != a2.Name) return false;
            return IsEqual(a1.ArgType, a2.ArgType);
        }

        /// <summary>
        /// Integral types compare by name and two list types are equal; any other kinds are never
        /// equal.
        /// </summary>
        private bool IsEqual(ITypeNode t1, ITypeNode t2)
        {
            if (t1 == null) return t2 == null;
            if (t2 == null) return false;
            if (t1.Kind != t2.Kind) return false;
            if (t1 is IntegralTypeNode itn1 && t2 is IntegralTypeNode itn2)
                return itn1.Name == itn2.Name;
            return t1.Kind == TypeKind.List;
        }


        /// <summary>
        /// Integral encodes as 1 and List as 0; any other kind throws, aborting the library write.
        /// </summary>
        private static int EncodeArgType(ITypeNode typeNode)
        {
            switch (typeNode.Kind)
            {
                case TypeKind.Integral:
                    return 1;
                case TypeKind.List:
                    return 0;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Text layout: the group name, then each variant's index indented two spaces, followed by
        /// its integral argument type names indented four spaces; list arguments are not written.
        /// </summary>
        internal void GeneratePdb(TextWriter w)
        {
            w.WriteLine(Name);
            int i = 0;
            foreach (var f in Variants)
            {
                w.WriteLine($@"  {i}");
                if (f.Arguments != null)
                {
                    foreach (var arg in f.Arguments)
                    {
                        if (arg.ArgType is IntegralTypeNode inod) w.WriteLine(@"    " + inod.Name);
                    }
                }

                i++;
            }
        }
    }
}
