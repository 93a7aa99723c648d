// Stand-in for WattleScript.Interpreter (WattleScript Lua interpreter): Script, Table, DynValue and the exceptions, as thin
// wrappers over the MoonSharp package (MoonSharp.Interpreter), which parses and runs the Lua code.
using System;
using System.Runtime.CompilerServices;
using M = MoonSharp.Interpreter;

namespace WattleScript.Interpreter
{
    [Flags]
    public enum CoreModules { Preset_SoftSandbox = (int)M.CoreModules.Preset_SoftSandbox, Preset_Default = (int)M.CoreModules.Preset_Default }

    /// <summary>
    /// Only four data types are named here; a MoonSharp value of another kind, such as nil, a
    /// boolean, a string or a table, still casts to this enum but matches none of these names,
    /// whereas WattleScript names every type.
    /// </summary>
    public enum DataType
    {
        Number = (int)M.DataType.Number, Function = (int)M.DataType.Function, Tuple = (int)M.DataType.Tuple,
        ClrFunction = (int)M.DataType.ClrFunction
    }

    public enum CoroutineState { Dead = (int)M.CoroutineState.Dead }

    public class Script
    {
        static readonly ConditionalWeakTable<M.Script, Script> _all = new();
        [ThreadStatic] internal static Script Running;
        internal readonly M.Script S;
        public Table Globals { get; }

        static Script() => Bridge.Init();

        public Script() : this(CoreModules.Preset_Default) { }
        public Script(CoreModules modules)
        {
            S = new M.Script((M.CoreModules)modules);
            Globals = new Table(S.Globals);
            _all.Add(S, this);
        }

        internal static Script Of(M.Script s) => s != null && _all.TryGetValue(s, out Script w) ? w : null;

        public DynValue DoString(string code) => Run(this, () => S.DoString(code));

        public DynValue Call(object function, params object[] args) => Run(this, () => S.Call(function, args));

        public DynValue CreateCoroutine(DynValue function) => Run(this, () => S.CreateCoroutine(function.V));

        // Runs MoonSharp code with this script as the running one and turns MoonSharp's errors into this library's.
        internal static DynValue Run(Script script, Func<M.DynValue> f)
        {
            Script outer = Running;
            Running = script;
            try { return new DynValue(f()); }
            catch (M.SyntaxErrorException e) { throw new SyntaxErrorException(e); }
            catch (M.ScriptRuntimeException e) { throw new ScriptRuntimeException(e); }
            catch (M.InterpreterException e) { throw new InterpreterException(e); }
            finally { Running = outer; }
        }
    }

    public class Table
    {
        internal readonly M.Table T;
        internal Table(M.Table t) => T = t;
        public Table(Script script) : this(new M.Table(script.S)) { }

        public object this[object key]
        {
            get { object o = T[key]; return o is M.Table t ? new Table(t) : o; }
            set => T[key] = value;
        }

        public DynValue Get(string key) => new DynValue(T.Get(key));
    }

    public sealed class DynValue
    {
        internal readonly M.DynValue V;
        internal DynValue(M.DynValue v) => V = v ?? M.DynValue.Nil;

        public static readonly DynValue Nil = new(M.DynValue.Nil);
        public static DynValue NewNumber(double num) => new(M.DynValue.NewNumber(num));
        public static DynValue NewBoolean(bool v) => new(M.DynValue.NewBoolean(v));

        public DataType Type => (DataType)V.Type;
        public double Number => V.Number;
        public bool Boolean => V.Boolean;
        public DynValue[] Tuple => V.Tuple == null ? null : Array.ConvertAll(V.Tuple, x => new DynValue(x));
        public ScriptCoroutine Coroutine => V.Type == M.DataType.Thread ? new ScriptCoroutine(V.Coroutine) : null;

        public bool IsNil() => V.IsNil();
        public bool CastToBool() => V.CastToBool();
        public double? CastToNumber() => V.CastToNumber();
        public T ToObject<T>() => V.ToObject<T>();
        public override string ToString() => V.ToString();
    }

    // The coroutine behind a DynValue of type Thread (named apart from UnityEngine.Coroutine, which the same files use).
    public class ScriptCoroutine
    {
        readonly M.Coroutine _c;
        internal ScriptCoroutine(M.Coroutine c) => _c = c;
        public CoroutineState State => (CoroutineState)_c.State;
        public DynValue Resume(params object[] args) => Script.Run(Script.Of(_c.OwnerScript), () => _c.Resume(args));
    }

    // Handed to a C# method of the form (ScriptExecutionContext, CallbackArguments) that Lua calls (see Bridge).
    public class ScriptExecutionContext
    {
        readonly Script _script;
        internal ScriptExecutionContext(Script script) => _script = script;
        public Script GetScript() => _script;
    }

    public class CallbackArguments
    {
        /// <summary>
        /// Carries no arguments in this stub, so a callback cannot read what Lua passed;
        /// WattleScript's CallbackArguments gives access to each argument and their count.
        /// </summary>
        internal CallbackArguments() { }
    }

    public class InterpreterException : Exception
    {
        public string DecoratedMessage { get; }
        internal InterpreterException(M.InterpreterException e) : base(e.Message, e) => DecoratedMessage = e.DecoratedMessage ?? e.Message;
    }

    public class ScriptRuntimeException : InterpreterException
    {
        internal ScriptRuntimeException(M.InterpreterException e) : base(e) { }
    }

    public class SyntaxErrorException : InterpreterException
    {
        internal SyntaxErrorException(M.InterpreterException e) : base(e) { }
    }
}
