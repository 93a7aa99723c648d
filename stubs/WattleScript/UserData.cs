// Stand-in for WattleScript.Interpreter (WattleScript Lua interpreter): C# types exposed to Lua (UserData, the
// WattleScriptHidden attribute), passed on to MoonSharp's UserData, plus the converters that let Lua values reach C# as
// this library's DynValue/Table and let those go back to Lua as the MoonSharp values they wrap.
using System;
using System.Linq;
using System.Reflection;
using M = MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using MoonSharp.Interpreter.Interop.RegistrationPolicies;

namespace WattleScript.Interpreter
{
    public enum InteropAccessMode { Default = (int)M.InteropAccessMode.Default }

    // A public member marked with it is left out of what Lua can reach on a registered type.
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event)]
    public sealed class WattleScriptHiddenAttribute : Attribute { }

    public static class UserData
    {
        static UserData() => Bridge.Init();

        public static void RegisterType<T>(InteropAccessMode accessMode = InteropAccessMode.Default) =>
            M.UserData.RegisterType<T>((M.InteropAccessMode)accessMode);

        public static DynValue CreateStatic<T>() => new(M.UserData.CreateStatic<T>());
    }

    static class Bridge
    {
        static Bridge()
        {
            CustomConvertersCollection c = M.Script.GlobalOptions.CustomConverters;
            c.SetClrToScriptCustomConversion(typeof(DynValue), (s, o) => ((DynValue)o).V);
            c.SetClrToScriptCustomConversion(typeof(Table), (s, o) => M.DynValue.NewTable(((Table)o).T));
            c.SetScriptToClrCustomConversion(M.DataType.Table, typeof(Table), v => new Table(v.Table));
            for (M.DataType t = M.DataType.Nil; t <= M.DataType.ClrFunction; t++)
            {
                c.SetScriptToClrCustomConversion(t, typeof(DynValue), v => new DynValue(v));
                c.SetScriptToClrCustomConversion(t, typeof(ScriptExecutionContext), v => new ScriptExecutionContext(Script.Running));
                c.SetScriptToClrCustomConversion(t, typeof(CallbackArguments), v => new CallbackArguments());
            }
            M.UserData.RegistrationPolicy = new HidingPolicy();
        }

        internal static void Init() { }

        // Registers each type once (as MoonSharp's default policy does) and removes its [WattleScriptHidden] members.
        sealed class HidingPolicy : IRegistrationPolicy
        {
            public IUserDataDescriptor HandleRegistration(IUserDataDescriptor newDescriptor, IUserDataDescriptor oldDescriptor)
            {
                if (oldDescriptor != null || newDescriptor is not StandardUserDataDescriptor d) return oldDescriptor ?? newDescriptor;
                const BindingFlags all = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
                foreach (IGrouping<string, MemberInfo> g in d.Type.GetMembers(all).GroupBy(m => m.Name))
                {
                    if (!g.Any(Hidden)) continue;
                    d.RemoveMember(g.Key);
                    foreach (MethodInfo m in g.OfType<MethodInfo>().Where(m => !Hidden(m)))
                    {
                        MethodMemberDescriptor md = MethodMemberDescriptor.TryCreateIfVisible(m, d.AccessMode, false);
                        if (md != null) d.AddMember(g.Key, md);
                    }
                }
                return d;
            }

            public bool AllowTypeAutoRegistration(Type type) => false;

            static bool Hidden(MemberInfo m) => Attribute.IsDefined(m, typeof(WattleScriptHiddenAttribute));
        }
    }
}
