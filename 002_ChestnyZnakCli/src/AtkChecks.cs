/*
 * Checks an aggregation tree against code facts that were looked up beforehand, and returns error
 * lines instead of throwing. Validate puts everything the checks share into one WalkState and then
 * branches on the operation. One operation checks only each root's own facts and returns early.
 * The target-based operation checks the target and may walk its children. Every other path walks
 * each root recursively through Walk. Info and Walk report through Add, which caps the list, and
 * the headings collected by all walks are counted at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ChestnyZnakCli;

// Preflight of an ATK aggregate tree; all codes in the tree must share exactly one TNVED heading.
public static class AtkChecks
{
   public static List<string> Validate(string operation, string inn, string group,
      IReadOnlyList<string> roots, IReadOnlyDictionary<string, AtkCode> facts, string target = "", string action = "")
   {
      // WalkState is a struct passed by ref, so Info, Walk and Add all change the same error list
      // and sets.
      AtkChecks.WalkState state = default(AtkChecks.WalkState);
      state.group = group;
      state.inn = inn;
      state.facts = facts;
      AtkDocument.Build(operation, state.inn, roots, target, action);
      state.errors = new List<string>();
      state.visited = new HashSet<string>(StringComparer.Ordinal);
      state.headings = new HashSet<string>(StringComparer.Ordinal);
      state.setTnved = new HashSet<string>(StringComparer.Ordinal);
      AtkCode found = null;
      // For this operation each root is checked only on its own: missing facts, Info with disband
      // true, and one package value. Nothing is walked and headings are not counted.
      if (operation == j.daltedor.pyz())
      {
         foreach (string code in roots)
         {
            AtkCode f;
            if (!state.facts.TryGetValue(code, out f))
            {
               AtkChecks.Add(code, j.daltedor.qhw(), ref state);
               continue;
            }
            AtkChecks.Info(f, true, ref state);
            if (f.Package != j.daltedor.pwi())
               AtkChecks.Add(code, j.daltedor.qhx(), ref state);
         }
         return state.errors;
      }
      // The target must exist, pass Info, have one specific package and at least one child. For
      // one action its children are walked at depth 1 with the target as the expected parent.
      if (operation == j.daltedor.pzb())
      {
         if (!state.facts.TryGetValue(target, out found))
            AtkChecks.Add(target, j.daltedor.qhw(), ref state);
         else
         {
            AtkChecks.Info(found, false, ref state);
            if (found.Package != j.daltedor.pwi())
               AtkChecks.Add(target, j.daltedor.qhy(), ref state);
            if (found.Children.Count == 0)
               AtkChecks.Add(target, j.daltedor.qhz(), ref state);
            if (action == j.daltedor.qhe())
            {
               foreach (string child in found.Children)
                  AtkChecks.Walk(child, target, 1, false, ref state);
            }
         }
      }
      foreach (string root in roots)
      {
         // Under the other action each root must already be a direct child of the target, so every
         // root is reported when the target was not found. Roots are walked with the target as the
         // expected parent, or with null otherwise, and then any root that records a parent is
         // flagged.
         if (operation == j.daltedor.pzb() && action == j.daltedor.qhf() &&
            (found == null || !found.Children.Contains(root)))
         {
            AtkChecks.Add(root, j.daltedor.qia(), ref state);
         }
         AtkChecks.Walk(root, operation == j.daltedor.pzb() && action == j.daltedor.qhf() ? target : null, 0, false, ref state);
      }
      // Zero headings also fails. For example, collected headings {"6403","6404"} give a count of
      // 2 and one error.
      if (state.headings.Count != 1)
         state.errors.Add(j.daltedor.qib());
      return state.errors;
   }

   private static void Add(string code, string text, ref AtkChecks.WalkState state)
   {
      // Failures after 50 entries are dropped. The heading error is added directly and is not
      // counted against this cap, so the list can reach 51.
      if (state.errors.Count < 50)
         state.errors.Add(code + j.daltedor.plz() + text);
   }

   /// <summary>
   /// Returns false if any check failed. The callers here ignore the result and read state.errors
   /// instead.
   /// </summary>
   private static bool Info(AtkCode f,
      [global::System.Runtime.InteropServices.Optional] [global::System.Runtime.InteropServices.DefaultParameterValue(false)] bool disband,
      ref AtkChecks.WalkState state)
   {
      AtkChecks.InfoState info = default(AtkChecks.InfoState);
      info.f = f;
      info.ok = true;
      if (info.f.Error.Length > 0)
         AtkChecks.Fail(info.f.Error, ref state, ref info);
      if (!string.Equals(info.f.Group, state.group, StringComparison.OrdinalIgnoreCase))
         AtkChecks.Fail(j.daltedor.qic(), ref state, ref info);
      if (!InputValidation.InnsEqual(info.f.Owner, state.inn))
         AtkChecks.Fail(j.daltedor.qid(), ref state, ref info);
      if (info.f.Status != j.daltedor.pky())
         AtkChecks.Fail(j.daltedor.qie(), ref state, ref info);
      string special = info.f.Special;
      // An empty special value and three listed values pass. A fourth value passes only when
      // disband is true.
      if ((!(special == "") && !(special == j.daltedor.qif()) &&
           !(special == j.daltedor.pul()) && !(special == j.daltedor.pvl())) &&
          (!disband || !(special == j.daltedor.pvp())))
      {
         AtkChecks.Fail(j.daltedor.qig() + info.f.Special, ref state, ref info);
      }
      return info.ok;
   }

   /// <summary>
   /// InfoState is passed by ref, so each failure is logged under the fact's code and also clears
   /// ok.
   /// </summary>
   private static void Fail(string text, ref AtkChecks.WalkState state, ref AtkChecks.InfoState info)
   {
      AtkChecks.Add(info.f.Code, text, ref state);
      info.ok = false;
   }

   private static void Walk(string code, string expectedParent, int depth,
      [global::System.Runtime.InteropServices.Optional] [global::System.Runtime.InteropServices.DefaultParameterValue(false)] bool insideSet,
      ref AtkChecks.WalkState state)
   {
      // A root is at depth 0, so nodes at depths 0 to 16 are accepted. The visited limit of 30000
      // bounds the total number of nodes across all walks.
      if (depth > 16 || state.visited.Count >= 30000)
      {
         AtkChecks.Add(code, j.daltedor.qih(), ref state);
         return;
      }
      // visited is shared by the target's children and all roots, so a code reached a second time
      // is reported and not walked again.
      if (!state.visited.Add(code))
      {
         AtkChecks.Add(code, j.daltedor.qii(), ref state);
         return;
      }
      if (!state.facts.TryGetValue(code, out AtkCode node))
      {
         AtkChecks.Add(code, j.daltedor.qij(), ref state);
         return;
      }
      AtkChecks.Info(node, false, ref state);
      if (node.Emission != j.daltedor.ptz())
         AtkChecks.Add(code, j.daltedor.qik(), ref state);
      if (node.Parent.Length > 0 && node.Parent != expectedParent)
         AtkChecks.Add(code, j.daltedor.qil(), ref state);
      // The heading is the first four characters when they are ASCII digits, so "6403991000" adds
      // "6403". Without a heading, only two package kinds are reported.
      if (node.Tnved.Length >= 4 && node.Tnved.Take(4).All(char.IsAsciiDigit))
         state.headings.Add(node.Tnved[..4]);
      else if (node.Package == j.daltedor.pwb() || node.Package == j.daltedor.pwf())
         AtkChecks.Add(code, j.daltedor.qim(), ref state);
      // Inside a set container, units of one package kind need a full 10-digit code, which is
      // collected for comparison within that set.
      if (insideSet && node.Package == j.daltedor.pwb())
      {
         if (node.Tnved.Length != 10 || !node.Tnved.All(char.IsAsciiDigit))
            AtkChecks.Add(code, j.daltedor.qin(), ref state);
         else
            state.setTnved.Add(node.Tnved);
      }
      if (!(node.Package == j.daltedor.pwb() || node.Package == j.daltedor.ppa() || node.Package == j.daltedor.ppb() ||
            node.Package == j.daltedor.pwf() || node.Package == j.daltedor.pwd()))
         AtkChecks.Add(code, j.daltedor.qio(), ref state);
      if (node.Package == j.daltedor.ppa() && state.group == j.daltedor.qip())
         AtkChecks.Add(code, j.daltedor.qiq(), ref state);
      // Only these three container kinds recurse, and each of them must have children.
      if (node.Package == j.daltedor.ppa() || node.Package == j.daltedor.ppb() || node.Package == j.daltedor.pwd())
      {
         if (node.Children.Count == 0)
            AtkChecks.Add(code, j.daltedor.qir(), ref state);
         // The outer collection is saved first. A set clears the collection, walks its children,
         // allows at most one distinct code, then restores the saved codes so an enclosing set's
         // collection goes on unchanged.
         string[] array = state.setTnved.ToArray<string>();
         if (node.Package == j.daltedor.pwd())
            state.setTnved.Clear();
         foreach (string child in node.Children)
            AtkChecks.Walk(child, code, depth + 1, insideSet || node.Package == j.daltedor.pwd(), ref state);
         if (node.Package == j.daltedor.pwd())
         {
            if (state.setTnved.Count > 1)
               AtkChecks.Add(code, j.daltedor.qis(), ref state);
            state.setTnved.Clear();
            foreach (string item in array)
               state.setTnved.Add(item);
         }
      }
   }

   [StructLayout(LayoutKind.Auto)]
   private struct WalkState
   {
      public List<string> errors;
      public string group;
      public string inn;
      public HashSet<string> visited;
      public IReadOnlyDictionary<string, AtkCode> facts;
      public HashSet<string> headings;
      public HashSet<string> setTnved;
   }

   [StructLayout(LayoutKind.Auto)]
   private struct InfoState
   {
      public AtkCode f;
      public bool ok;
   }
}
