/*
 * Runs reflection requests against the running Unity process. It finds named roots or GameObjects,
 * resolves types, reads and writes members, calls methods and constructors, and answers each
 * request with a Result or Fault message that carries the request's id. Objects and types that
 * cross the boundary are kept in dictionaries and handed out as numeric handles. Each handle
 * records the owner that was current when it was registered; HandleOwned sets that owner for one
 * request, so RequireOwner can refuse handles registered under another owner. Encode turns results
 * into wire values and registers new handles for non-primitive objects; Decode converts incoming
 * values to the target member or parameter type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Skunkworks.Protocol;

internal sealed class ReflectionBroker
{
    /// <summary>
    /// Owner recorded for each object handle when it is registered, or null when it was registered
    /// outside HandleOwned. Entries are removed together with the matching entry in objects.
    /// </summary>
    private readonly Dictionary<long, string> objectOwners = new Dictionary<long, string>();
    /// <summary>
    /// Owner recorded for each type handle. This table mirrors objectOwners for the types table.
    /// </summary>
    private readonly Dictionary<long, string> typeOwners = new Dictionary<long, string>();
    /// <summary>
    /// Object handles and type handles use separate counters, so the same number can be both an
    /// object handle and a type handle. The ValueKind of the wire value decides which table is
    /// consulted.
    /// </summary>
    private readonly Dictionary<long, object> objects = new Dictionary<long, object>();
    private readonly Dictionary<long, Type> types = new Dictionary<long, Type>();
    /// <summary>
    /// Checked by Find before GameObject.Find. Ordinal comparison makes root names case-sensitive.
    /// </summary>
    private readonly Dictionary<string, object> roots = new Dictionary<string, object>(StringComparer.Ordinal);
    /// <summary>
    /// Both counters start at 1 and only ever increase, so a released handle number is never handed
    /// out again.
    /// </summary>
    private long nextObject = 1;
    private long nextType = 1;
    /// <summary>
    /// Owner of the request now running. When it is null, RequireOwner skips its checks entirely.
    /// </summary>
    private string currentOwner;
    /// <summary>
    /// Cap on objects.Count + types.Count together, enforced by CheckHandleBudget.
    /// </summary>
    private int handleLimit = 65536;

    /// <summary>
    /// The previous owner is restored in finally, so a nested call cannot leave the wrong owner in
    /// place. Handle turns every exception into a Fault reply, so the restore is what matters here.
    /// </summary>
    internal Message HandleOwned(string owner, Message request)
    {
        string previous = currentOwner;
        currentOwner = owner;
        try { return Handle(request); }
        finally { currentOwner = previous; }
    }

    /// <summary>
    /// Drops every object and type handle recorded under the owner. The keys are copied with
    /// ToArray first, because removing entries from a dictionary while its query is still
    /// enumerating it would throw.
    /// </summary>
    internal void ReleaseOwner(string owner)
    {
        foreach (long reference in objectOwners
            .Where(x => x.Value == owner)
            .Select(x => x.Key)
            .ToArray())
        {
            objects.Remove(reference);
            objectOwners.Remove(reference);
        }

        foreach (long reference in typeOwners
            .Where(x => x.Value == owner)
            .Select(x => x.Key)
            .ToArray())
        {
            types.Remove(reference);
            typeOwners.Remove(reference);
        }
    }

    /// <summary>
    /// Produces text such as "objects=3 types=1 limit=65536".
    /// </summary>
    public string Statistics()
    {
        return "objects=" + objects.Count +
            " types=" + types.Count +
            " limit=" + handleLimit;
    }

    /// <summary>
    /// The new limit must lie between 16 and 1,000,000 and must not be below the handles already
    /// held. For example, with 10 objects and 10 types a limit of 16 is rejected because 16 &lt;
    /// 20.
    /// </summary>
    public void SetHandleLimit(int maximum)
    {
        if (maximum < objects.Count + types.Count || maximum < 16 ||
            maximum > 1000000)
            throw new ArgumentOutOfRangeException("maximum");
        handleLimit = maximum;
    }

    /// <summary>
    /// Lists the public instance and static members of the target's type, or of the target itself
    /// when it is a Type. An empty member name means no filter; otherwise names must match exactly.
    /// Sorting by name, then by signature text, keeps paging with offset and count stable between
    /// calls. An offset past the end yields only the header. A bad offset is also reported under
    /// the parameter name "count".
    /// </summary>
    public string Describe(object target, string member, int offset, int count)
    {
        if (target == null)
            return "null";
        if (offset < 0 || count < 1 || count > 64)
            throw new ArgumentOutOfRangeException("count");
        Type type = target as Type ?? target.GetType();
        MemberInfo[] members = type.GetMembers(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(x => string.IsNullOrEmpty(member) || x.Name == member)
            .OrderBy(x => x.Name, StringComparer.Ordinal)
            .ThenBy(x => x.ToString(), StringComparer.Ordinal).ToArray();
        StringBuilder output = new StringBuilder(
            type.FullName + "\nassembly: " + type.Assembly.GetName().Name +
            "\nmembers: " + members.Length + " (offset " + offset + ")\n");
        foreach (MemberInfo item in members.Skip(offset).Take(count))
        {
            string line = item.MemberType + " " + item;
            // Stops before the text would pass 30000 characters. The marker is still appended, so
            // the final text can exceed 30000 by the marker's length.
            if (output.Length + line.Length > 30000)
            {
                output.Append("[output limit]\n");
                break;
            }
            output.AppendLine(line);
        }
        // Worked examples with 100 members: offset 0 and count 64 shows 64 lines and adds the
        // footer; offset 60 and count 64 shows the last 40 lines, and since 124 >= 100 there is no
        // footer.
        if (offset + count < members.Length)
            output.AppendLine("More: unity help TARGET \"MEMBER\" OFFSET COUNT");
        return output.ToString();
    }

    /// <summary>
    /// Replaces any root with the same name. A root takes up a handle only when Find registers it,
    /// and each Find registers a new handle.
    /// </summary>
    public void RegisterRoot(string name, object value)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Root name is required.", "name");
        if (value == null)
            throw new ArgumentNullException("value");
        roots[name] = value;
    }

    /// <summary>
    /// Builds a short text summary: the kind plus up to three values. Handles are shown as their
    /// type's full name by looking them up directly, with no owner check, so this never throws for
    /// a foreign handle. Strings are cut at 96 characters. Values of other kinds are skipped and do
    /// not count toward the three.
    /// </summary>
    internal string DescribeRequest(Message request)
    {
        List<string> fields = new List<string> { request.Kind.ToString() };
        foreach (Value value in request.Values)
        {
            // fields already holds the kind, so at most three values follow it.
            if (fields.Count >= 4)
                break;
            if (value.Kind == ValueKind.Object)
            {
                object item;
                fields.Add(objects.TryGetValue(value.AsObject(), out item) && item != null
                    ? item.GetType().FullName : "object");
            }
            else if (value.Kind == ValueKind.Type)
            {
                Type item;
                fields.Add(types.TryGetValue(value.AsType(), out item)
                    ? item.FullName : "type");
            }
            else if (value.Kind == ValueKind.String)
            {
                string text = value.AsString();
                fields.Add(text.Length > 96 ? text.Substring(0, 96) + "..." : text);
            }
        }
        return string.Join(" ", fields);
    }

    /// <summary>
    /// Every exception, including decoding and owner failures, becomes a Fault whose text is
    /// "ExceptionTypeName: message", so callers always get a reply. Hello, Result and Fault
    /// requests fall into the default branch.
    /// </summary>
    public Message Handle(Message request)
    {
        try
        {
            switch (request.Kind)
            {
                case MessageKind.Find: return Find(request);
                case MessageKind.Type: return ResolveType(request);
                case MessageKind.Component: return Component(request);
                case MessageKind.Get: return Get(request);
                case MessageKind.Set: return Set(request);
                case MessageKind.Call: return Call(request);
                case MessageKind.New: return Construct(request);
                case MessageKind.Release: return Release(request);
                case MessageKind.Batch: return Batch(request);
                default:
                    throw new InvalidOperationException("Unsupported reflection request: " + request.Kind);
            }
        }
        catch (Exception error)
        {
            return Fault(request, error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Roots win over scene objects with the same name. Every successful Find registers a fresh
    /// handle, even for an object already registered, so repeated lookups use up the handle budget.
    /// </summary>
    private Message Find(Message request)
    {
        Need(request, 1);
        string name = request.Values[0].AsString();
        object value;

        if (roots.TryGetValue(name, out value))
            return Result(request, Value.Object(Register(value)));

        GameObject found = GameObject.Find(name);
        if (found != null)
            return Result(request, Value.Object(Register(found)));
        throw new InvalidOperationException("Object not found: " + name);
    }

    private Message ResolveType(Message request)
    {
        Need(request, 1);
        Type type = ResolveTypeName(request.Values[0].AsString());
        long reference = RegisterType(type);
        return Result(request, Value.TypeRef(reference));
    }

    /// <summary>
    /// Tries Type.GetType first. If that fails, it peels one trailing "[]", "&amp;" or "*",
    /// resolves the rest recursively and rebuilds the array, by-ref or pointer type. Only after
    /// that does it search every loaded assembly. For example, if "Game.Item[]" is not found
    /// directly, "Game.Item" is found by the assembly search and MakeArrayType is applied. A failed
    /// inner lookup throws naming the inner name.
    /// </summary>
    private static Type ResolveTypeName(string name)
    {
        Type type = Type.GetType(name, false);
        if (type != null)
            return type;

        if (name.EndsWith("[]", StringComparison.Ordinal))
            return ResolveTypeName(name.Substring(0, name.Length - 2)).MakeArrayType();

        if (name.EndsWith("&", StringComparison.Ordinal))
            return ResolveTypeName(name.Substring(0, name.Length - 1)).MakeByRefType();

        if (name.EndsWith("*", StringComparison.Ordinal))
            return ResolveTypeName(name.Substring(0, name.Length - 1)).MakePointerType();

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = assembly.GetType(name, false);
            if (type != null)
                return type;
        }

        throw new TypeLoadException("Type not found: " + name);
    }

    /// <summary>
    /// Accepts a GameObject or any Component, which is mapped to its gameObject. A destroyed
    /// GameObject compares equal to null under Unity's == operator, so it ends in the "not a
    /// GameObject or Component" error. GetComponent returns the first component of the requested
    /// type.
    /// </summary>
    private Message Component(Message request)
    {
        Need(request, 2);
        object owner = RequireObject(request.Values[0].AsObject());
        Type type = RequireType(request.Values[1].AsType());
        GameObject target = owner as GameObject;
        if (target == null)
        {
            Component component = owner as Component;
            if (component != null)
                target = component.gameObject;
        }
        if (target == null)
            throw new InvalidOperationException("Target is not a GameObject or Component.");

        Component result = target.GetComponent(type);
        if (result == null)
            throw new InvalidOperationException("Component not found: " + type.FullName);
        return Result(request, Value.Object(Register(result)));
    }

    /// <summary>
    /// For an object handle, reads a public instance property or field of the runtime type. For a
    /// type handle, static members are tried first, including inherited ones through
    /// FlattenHierarchy. Otherwise the member is read from the Type object itself, so "FullName" on
    /// a type handle returns its name. Results go through Encode, so non-primitive values come back
    /// as new handles.
    /// </summary>
    private Message Get(Message request)
    {
        Need(request, 2);
        Value target = request.Values[0];
        string name = request.Values[1].AsString();

        if (target.Kind == ValueKind.Object)
        {
            object instance = RequireObject(target.AsObject());
            return Result(request, Encode(GetMember(instance.GetType(), instance, false, name)));
        }

        if (target.Kind == ValueKind.Type)
        {
            Type type = RequireType(target.AsType());
            object value;
            if (TryGetMember(type, null, true, name, out value))
                return Result(request, Encode(value));
            return Result(request, Encode(GetMember(typeof(Type), type, false, name)));
        }

        throw new InvalidOperationException("GET target must be an object or type reference.");
    }

    /// <summary>
    /// Same lookup as TryGetMember, but a miss throws MissingMemberException naming the type and
    /// member.
    /// </summary>
    private static object GetMember(Type type, object target, bool isStatic, string name)
    {
        object value;
        if (TryGetMember(type, target, isStatic, name, out value))
            return value;

        throw new MissingMemberException(type.FullName, name);
    }

    /// <summary>
    /// Properties are checked before fields. Indexers and write-only properties are skipped, so a
    /// field with the same name can still be found. Type.GetProperty throws AmbiguousMatchException
    /// when several properties match, and Handle reports that as a Fault.
    /// </summary>
    private static bool TryGetMember(
        Type type, object target, bool isStatic, string name, out object value)
    {
        BindingFlags flags = BindingFlags.Public |
            (isStatic ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);

        PropertyInfo property = type.GetProperty(name, flags);
        if (property != null && property.GetIndexParameters().Length == 0 && property.CanRead)
        {
            value = property.GetValue(target, null);
            return true;
        }

        FieldInfo field = type.GetField(name, flags);
        if (field != null)
        {
            value = field.GetValue(target);
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Mirrors Get, including the fallback to the Type object's own members for type handles. The
    /// third value is decoded to the member's declared type before it is assigned.
    /// </summary>
    private Message Set(Message request)
    {
        Need(request, 3);
        Value target = request.Values[0];
        string name = request.Values[1].AsString();
        Value value = request.Values[2];

        if (target.Kind == ValueKind.Object)
        {
            object instance = RequireObject(target.AsObject());
            SetMember(instance.GetType(), instance, false, name, value);
            return Result(request);
        }

        if (target.Kind == ValueKind.Type)
        {
            Type type = RequireType(target.AsType());
            if (TrySetMember(type, null, true, name, value))
                return Result(request);
            SetMember(typeof(Type), type, false, name, value);
            return Result(request);
        }

        throw new InvalidOperationException("SET target must be an object or type reference.");
    }

    /// <summary>
    /// A miss throws MissingMemberException, just as GetMember does on the read side.
    /// </summary>
    private void SetMember(Type type, object target, bool isStatic, string name, Value value)
    {
        if (TrySetMember(type, target, isStatic, name, value))
            return;

        throw new MissingMemberException(type.FullName, name);
    }

    /// <summary>
    /// Unlike the read path, a matching property that is read-only throws immediately instead of
    /// falling through to a field. Decode runs before the assignment, so a failed conversion leaves
    /// the member unchanged.
    /// </summary>
    private bool TrySetMember(
        Type type, object target, bool isStatic, string name, Value value)
    {
        BindingFlags flags = BindingFlags.Public |
            (isStatic ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);

        PropertyInfo property = type.GetProperty(name, flags);
        if (property != null && property.GetIndexParameters().Length == 0)
        {
            if (!property.CanWrite)
                throw new InvalidOperationException("Property is readonly: " + name);
            property.SetValue(target, Decode(value, property.PropertyType), null);
            return true;
        }

        FieldInfo field = type.GetField(name, flags);
        if (field != null)
        {
            if (field.IsInitOnly)
                throw new InvalidOperationException("Field is readonly: " + name);
            field.SetValue(target, Decode(value, field.FieldType));
            return true;
        }
        return false;
    }

    /// <summary>
    /// For a type handle, static methods are tried first. Only when none matches are instance
    /// methods of System.Type invoked on the Type object, for example "GetMethods".
    /// </summary>
    private Message Call(Message request)
    {
        CallSpec spec = ParseCall(request);
        if (spec.Target.Kind == ValueKind.Object)
        {
            object instance = RequireObject(spec.Target.AsObject());
            return Invoke(request, instance.GetType(), instance, false, spec);
        }
        if (spec.Target.Kind == ValueKind.Type)
        {
            Type type = RequireType(spec.Target.AsType());
            MethodInfo method;
            object[] values;
            if (TryResolveMethod(type, null, true, spec, out method, out values))
                return InvokeResolved(request, method, null, values);
            if (TryResolveMethod(typeof(Type), type, false, spec, out method, out values))
                return InvokeResolved(request, method, type, values);
            throw new MissingMethodException(type.FullName, spec.Name);
        }
        throw new InvalidOperationException("CALL target must be an object or type reference.");
    }

    /// <summary>
    /// The instance-call path: resolves the method on the runtime type and invokes it on the
    /// target, or throws MissingMethodException if nothing fits.
    /// </summary>
    private Message Invoke(
        Message request, Type type, object target, bool isStatic, CallSpec spec)
    {
        MethodInfo method;
        object[] values;
        if (!TryResolveMethod(type, target, isStatic, spec, out method, out values))
            throw new MissingMethodException(type.FullName, spec.Name);
        return InvokeResolved(request, method, target, values);
    }

    /// <summary>
    /// Overload resolution works through these steps in order: match the name; match the generic
    /// arity and close the method with the given types (open generic methods are skipped when no
    /// types are given); match the parameter count; match the exact parameter types when a
    /// signature is present; finally require that every argument decodes. More than one survivor
    /// throws instead of picking one. For example, Foo(int) and Foo(long) both accept an Int32
    /// argument through Convert.ChangeType, so the call is ambiguous unless a signature selects
    /// one.
    /// </summary>
    private bool TryResolveMethod(
        Type type, object target, bool isStatic, CallSpec spec,
        out MethodInfo method, out object[] decoded)
    {
        method = null;
        decoded = null;
        BindingFlags flags = BindingFlags.Public |
            (isStatic ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
        foreach (MethodInfo candidate in type.GetMethods(flags))
        {
            if (candidate.Name != spec.Name)
                continue;
            MethodInfo concrete = candidate;
            if (spec.GenericTypes.Length > 0)
            {
                if (!candidate.IsGenericMethodDefinition ||
                    candidate.GetGenericArguments().Length != spec.GenericTypes.Length)
                    continue;
                // MakeGenericMethod throws when the type arguments break the method's constraints;
                // such candidates are simply skipped.
                try { concrete = candidate.MakeGenericMethod(spec.GenericTypes); }
                catch { continue; }
            }
            else if (candidate.ContainsGenericParameters)
            {
                continue;
            }
            ParameterInfo[] parameters = concrete.GetParameters();
            if (parameters.Length != spec.Arguments.Length)
                continue;
            if (spec.Signature != null)
            {
                bool samePrototype = true;
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (parameters[index].ParameterType != spec.Signature[index])
                    {
                        samePrototype = false;
                        break;
                    }
                }
                if (!samePrototype)
                    continue;
            }
            object[] values;
            // Decoding failures, including a handle owned by another connection, only drop this
            // candidate. If every candidate is dropped, the error reported is
            // MissingMethodException.
            if (TryDecodeArguments(spec.Arguments, parameters, out values))
            {
                if (method != null)
                    throw new AmbiguousMatchException("Ambiguous call: " + spec.Name);
                method = concrete;
                decoded = values;
            }
        }
        return method != null;
    }

    /// <summary>
    /// TargetInvocationException is unwrapped, so the fault names the exception the method itself
    /// threw. The reply holds the return value (Null for void), then an (index, value) pair for
    /// each by-ref or out parameter, read back from the decoded array that Invoke updates in place.
    /// For example, int.TryParse("42", out x) replies [true, 1, 42].
    /// </summary>
    private Message InvokeResolved(Message request, MethodInfo method, object target, object[] decoded)
    {
        object result;
        try { result = method.Invoke(target, decoded); }
        catch (TargetInvocationException error)
        {
            throw error.InnerException ?? error;
        }

        ParameterInfo[] parameters = method.GetParameters();
        List<Value> values = new List<Value>();
        if (method.ReturnType == typeof(void))
            values.Add(Value.Null());
        else
            values.Add(Encode(result));
        for (int index = 0; index < parameters.Length; index++)
        {
            if (parameters[index].ParameterType.IsByRef || parameters[index].IsOut)
            {
                values.Add(Value.Int32(index));
                values.Add(Encode(decoded[index]));
            }
        }
        return Result(request, values.ToArray());
    }

    /// <summary>
    /// The payload layout is [target, name, genericCount, generic type handles..., signatureCount,
    /// signature type handles..., arguments...]. A negative signatureCount means no exact
    /// signature. For example, [obj#5, "Add", 0, -1, 3, 4] has no generics and no signature, so the
    /// arguments are [3, 4].
    /// </summary>
    private CallSpec ParseCall(Message request)
    {
        if (request.Values.Length < 4)
            throw new InvalidOperationException("Invalid CALL payload.");
        int offset = 0;
        Value target = request.Values[offset++];
        string name = request.Values[offset++].AsString();
        int genericCount = request.Values[offset++].AsInt32();
        // Keeps the generic handle reads in range. When genericCount uses up every remaining
        // value, the next check reports the missing signature count.
        if (genericCount < 0 || offset + genericCount > request.Values.Length)
            throw new InvalidOperationException("Invalid generic argument count.");
        Type[] generics = new Type[genericCount];
        for (int index = 0; index < genericCount; index++)
            generics[index] = RequireType(request.Values[offset++].AsType());
        if (offset >= request.Values.Length)
            throw new InvalidOperationException("Missing signature count.");
        int signatureCount = request.Values[offset++].AsInt32();
        Type[] signature = null;
        if (signatureCount >= 0)
        {
            if (offset + signatureCount > request.Values.Length)
                throw new InvalidOperationException("Invalid signature count.");
            signature = new Type[signatureCount];
            for (int index = 0; index < signatureCount; index++)
                signature[index] = RequireType(request.Values[offset++].AsType());
        }
        // Everything after the header is an argument; the list may be empty.
        Value[] arguments = Tail(request.Values, offset);
        if (signature != null && signature.Length != arguments.Length)
            throw new InvalidOperationException("Exact signature and argument counts differ.");
        return new CallSpec(target, name, generics, signature, arguments);
    }

    /// <summary>
    /// Uses the same layout as a call without target, name and generic count: [type,
    /// signatureCount, signature handles..., arguments...]. Only public instance constructors are
    /// considered, with the same decode and ambiguity rules as TryResolveMethod. GetConstructors
    /// does not report the implicit parameterless constructor of a struct, so a zero-argument NEW
    /// on such a struct finds nothing.
    /// </summary>
    private Message Construct(Message request)
    {
        if (request.Values.Length < 2)
            throw new InvalidOperationException("Invalid NEW payload.");
        int offset = 0;
        Type type = RequireType(request.Values[offset++].AsType());
        int signatureCount = request.Values[offset++].AsInt32();
        Type[] signature = null;
        if (signatureCount >= 0)
        {
            if (offset + signatureCount > request.Values.Length)
                throw new InvalidOperationException("Invalid constructor signature.");
            signature = new Type[signatureCount];
            for (int index = 0; index < signatureCount; index++)
                signature[index] = RequireType(request.Values[offset++].AsType());
        }
        Value[] arguments = Tail(request.Values, offset);
        if (signature != null && signature.Length != arguments.Length)
            throw new InvalidOperationException("Constructor signature and argument counts differ.");
        ConstructorInfo selected = null;
        object[] decoded = null;

        foreach (ConstructorInfo candidate in type.GetConstructors(
            BindingFlags.Public | BindingFlags.Instance))
        {
            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length != arguments.Length)
                continue;
            if (signature != null)
            {
                bool samePrototype = true;
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (parameters[index].ParameterType != signature[index])
                    {
                        samePrototype = false;
                        break;
                    }
                }
                if (!samePrototype)
                    continue;
            }
            object[] values;
            if (TryDecodeArguments(arguments, parameters, out values))
            {
                if (selected != null)
                    throw new AmbiguousMatchException("Ambiguous constructor: " + type.FullName);
                selected = candidate;
                decoded = values;
            }
        }

        if (selected == null)
            throw new MissingMethodException("Constructor not found: " + type.FullName);

        object instance;
        try { instance = selected.Invoke(decoded); }
        catch (TargetInvocationException error)
        {
            throw error.InnerException ?? error;
        }
        // The reply follows InvokeResolved's layout: the new instance first (Encode gives a handle
        // for non-primitive types), then (index, value) pairs for by-ref parameters.
        List<Value> results = new List<Value>();
        results.Add(Encode(instance));
        ParameterInfo[] selectedParameters = selected.GetParameters();
        for (int index = 0; index < selectedParameters.Length; index++)
        {
            if (selectedParameters[index].ParameterType.IsByRef ||
                selectedParameters[index].IsOut)
            {
                results.Add(Value.Int32(index));
                results.Add(Encode(decoded[index]));
            }
        }
        return Result(request, results.ToArray());
    }

    /// <summary>
    /// Removing a handle only drops the broker's reference to it; the object itself is left alone.
    /// An unknown handle is not an error, because RequireOwner passes when there is no owner entry
    /// and Remove ignores missing keys.
    /// </summary>
    private Message Release(Message request)
    {
        Need(request, 1);
        Value value = request.Values[0];
        if (value.Kind == ValueKind.Object)
        {
            RequireOwner(objectOwners, value.AsObject());
            objectOwners.Remove(value.AsObject());
            objects.Remove(value.AsObject());
        }
        else if (value.Kind == ValueKind.Type)
        {
            RequireOwner(typeOwners, value.AsType());
            typeOwners.Remove(value.AsType());
            types.Remove(value.AsType());
        }
        else
        {
            throw new InvalidOperationException("RELEASE requires an object or type reference.");
        }
        return Result(request);
    }

    /// <summary>
    /// Each value is a packed nested message, and the messages run in order through Handle under
    /// the same owner. A value of kind Batch is replaced, before its operation runs, by the first
    /// result of an earlier operation at that zero-based index. For example, op0 Find "Player"
    /// returns #7, and op1 Get [$0, "name"] runs as Get [#7, "name"]. The first failure stops the
    /// batch, and the effects and handles of earlier steps remain.
    /// </summary>
    private Message Batch(Message request)
    {
        List<Value> results = new List<Value>();
        for (int index = 0; index < request.Values.Length; index++)
        {
            Message nested = Wire.Unpack(request.Values[index].AsBytes());
            // Excluding nested batches keeps Batch from recursing into itself; Hello, Result and
            // Fault are not operations.
            if (nested.Kind == MessageKind.Batch || nested.Kind == MessageKind.Hello ||
                nested.Kind == MessageKind.Result ||
                nested.Kind == MessageKind.Fault)
            {
                return Fault(request, "Invalid operation in batch at index " + index + ".");
            }

            Value[] values = new Value[nested.Values.Length];
            for (int input = 0; input < values.Length; input++)
            {
                Value value = nested.Values[input];
                if (value.Kind == ValueKind.Batch)
                {
                    int output = value.AsBatch();
                    if (output < 0 || output >= results.Count)
                    {
                        return Fault(request,
                            "Invalid batch reference $" + output + " at operation " + index + ".");
                    }
                    value = results[output];
                }
                values[input] = value;
            }

            Message operation = new Message(nested.Id, nested.Kind, values);
            Message response = Handle(operation);
            // A nested fault carries its reason as its first string value; it is re-reported with
            // the failing index.
            if (response.Kind == MessageKind.Fault)
            {
                string reason = response.Values.Length > 0 &&
                    response.Values[0].Kind == ValueKind.String
                    ? response.Values[0].AsString()
                    : "Unknown batch failure.";
                return Fault(request, "Batch[" + index + "]: " + reason);
            }

            // Set and Release return no values, so their slot holds Null; this keeps result
            // indices aligned with operation positions. Values after the first, such as by-ref
            // pairs, are dropped.
            Value result = response.Values.Length > 0 ? response.Values[0] : Value.Null();
            results.Add(result);
        }
        return Result(request, results.ToArray());
    }

    /// <summary>
    /// The budget is checked before the counter advances, so a refused registration uses up no
    /// number. The owner recorded is the one current at the time of the call.
    /// </summary>
    private long Register(object value) { CheckHandleBudget(); long reference = nextObject++; objects.Add(reference, value); objectOwners[reference] = currentOwner; return reference; }
    private long RegisterType(Type value) { CheckHandleBudget(); long reference = nextType++; types.Add(reference, value); typeOwners[reference] = currentOwner; return reference; }

    /// <summary>
    /// The owner check comes before the lookup, so a foreign handle reports the wrong-connection
    /// error rather than being found.
    /// </summary>
    private object RequireObject(long reference)
    {
        RequireOwner(objectOwners, reference);
        object value;
        if (!objects.TryGetValue(reference, out value))
            throw new KeyNotFoundException("Unknown object reference: " + reference);
        return value;
    }

    /// <summary>
    /// Same rule for type handles: owner check first, then a KeyNotFoundException for a handle that
    /// is not in the table.
    /// </summary>
    private Type RequireType(long reference)
    {
        RequireOwner(typeOwners, reference);
        Type value;
        if (!types.TryGetValue(reference, out value))
            throw new KeyNotFoundException("Unknown type reference: " + reference);
        return value;
    }

    /// <summary>
    /// Because the test is &gt;=, at most handleLimit handles can exist; with a limit of 16 and 16
    /// handles held, the 17th registration is refused.
    /// </summary>
    private void CheckHandleBudget()
    {
        if (objects.Count + types.Count >= handleLimit)
            throw new InvalidOperationException("Reflection handle limit reached; release unused handles.");
    }

    /// <summary>
    /// Passes when no owner is set for the request, when the handle has no owner record, or when
    /// the owners match. A handle registered with a null owner is refused inside an owned request,
    /// because null differs from the current owner.
    /// </summary>
    private void RequireOwner(Dictionary<long, string> owners, long reference)
    {
        string owner;
        if (currentOwner != null && owners.TryGetValue(reference, out owner) &&
            owner != currentOwner)
        {
            throw new InvalidOperationException("Reflection handle belongs to a different IPC connection.");
        }
    }

    /// <summary>
    /// Destroyed Unity objects are not null by reference but compare equal to null under Unity's
    /// operator, so they are sent as Null rather than as a handle. byte, sbyte, short and ushort
    /// are widened to Int32, and uint to Int64, so no value is lost. Enums are sent as their
    /// ToString name. Anything else, including ulong, char, decimal, arrays and structs, becomes a
    /// new object handle.
    /// </summary>
    private Value Encode(object value)
    {
        if (value == null)
            return Value.Null();
        UnityEngine.Object unityObject = value as UnityEngine.Object;
        if (!ReferenceEquals(unityObject, null) && unityObject == null)
            return Value.Null();

        if (value is bool) return Value.Boolean((bool)value);
        if (value is int) return Value.Int32((int)value);
        if (value is byte || value is sbyte || value is short || value is ushort)
            return Value.Int32(Convert.ToInt32(value));
        if (value is uint) return Value.Int64((uint)value);
        if (value is long) return Value.Int64((long)value);
        if (value is float) return Value.Single((float)value);
        if (value is double) return Value.Double((double)value);
        if (value is string) return Value.String((string)value);
        if (value is Type) return Value.TypeRef(RegisterType((Type)value));
        if (value.GetType().IsEnum) return Value.String(value.ToString());
        return Value.Object(Register(value));
    }

    /// <summary>
    /// Gives other code access to the same conversion, with owner checks made against the current
    /// owner.
    /// </summary>
    internal object DecodeValue(Value value, Type target)
    {
        return Decode(value, target);
    }

    /// <summary>
    /// Checks run in this order: null, Nullable unwrapping, object and type handles, bytes, object,
    /// enum, string, a direct instance of the target, and finally Convert.ChangeType. An object
    /// handle still resolves to its object for an object target, because the handle branch comes
    /// first. For example, an Int32 2 aimed at float is not an instance of float, so it becomes 2f
    /// through ChangeType.
    /// </summary>
    private object Decode(Value value, Type target)
    {
        if (value.Kind == ValueKind.Null)
        {
            // Null can go only to reference types and Nullable<T>; an int, for example, refuses
            // it.
            if (target.IsValueType && Nullable.GetUnderlyingType(target) == null)
                throw new InvalidCastException("Cannot assign null to " + target.FullName);
            return null;
        }

        Type nullableUnderlying = Nullable.GetUnderlyingType(target);
        if (nullableUnderlying != null)
        {
            object inner = Decode(value, nullableUnderlying);
            return Activator.CreateInstance(target, inner);
        }

        if (value.Kind == ValueKind.Object)
        {
            object instance = RequireObject(value.AsObject());
            if (!target.IsInstanceOfType(instance))
            {
                throw new InvalidCastException(
                    instance.GetType().FullName + " cannot be assigned to " + target.FullName);
            }
            return instance;
        }

        if (value.Kind == ValueKind.Type)
        {
            Type typeValue = RequireType(value.AsType());
            if (target != typeof(Type) && target != typeof(object))
            {
                throw new InvalidCastException("Type reference cannot be assigned to " + target.FullName);
            }
            return typeValue;
        }

        if (value.Kind == ValueKind.Bytes && target == typeof(byte[]))
            return value.AsBytes();
        // With an object target the raw wire value is passed through unchanged, for example a
        // boxed int or a string.
        if (target == typeof(object))
            return value.Raw;

        if (target.IsEnum)
        {
            // Enum names are parsed case-insensitively; numbers go through Enum.ToObject, which
            // accepts values no named member defines.
            if (value.Kind == ValueKind.String)
                return Enum.Parse(target, value.AsString(), true);
            return Enum.ToObject(target, Convert.ToInt64(value.Raw, CultureInfo.InvariantCulture));
        }

        if (target == typeof(string))
            return Convert.ToString(value.Raw, CultureInfo.InvariantCulture);
        if (target.IsInstanceOfType(value.Raw))
            return value.Raw;
        // ChangeType throws on impossible or out-of-range conversions; for example, Int32 300
        // aimed at byte throws OverflowException. During overload resolution this only rejects the
        // candidate; in Set it becomes a Fault.
        return Convert.ChangeType(value.Raw, target, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Callers make sure parameters and values have the same length. By-ref parameters are decoded
    /// as their element type. Out parameters ignore the value sent and start at zero or null, but a
    /// placeholder value must still be supplied. Any exception marks the whole candidate unusable.
    /// </summary>
    private bool TryDecodeArguments(
        Value[] values, ParameterInfo[] parameters, out object[] decoded)
    {
        decoded = new object[values.Length];
        try
        {
            for (int index = 0; index < values.Length; index++)
            {
                Type type = parameters[index].ParameterType;
                if (type.IsByRef)
                    type = type.GetElementType();
                if (parameters[index].IsOut)
                    decoded[index] = type.IsValueType ? Activator.CreateInstance(type) : null;
                else
                    decoded[index] = Decode(values[index], type);
            }
            return true;
        }
        catch
        {
            decoded = null;
            return false;
        }
    }

    /// <summary>
    /// A start equal to the source length gives an empty array.
    /// </summary>
    private static Value[] Tail(Value[] source, int start)
    {
        Value[] result = new Value[source.Length - start];
        Array.Copy(source, start, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Holds the parsed pieces of a CALL request; a null Signature means any parameter types are
    /// acceptable.
    /// </summary>
    private sealed class CallSpec
    {
        public readonly Value Target;
        public readonly string Name;
        public readonly Type[] GenericTypes;
        public readonly Type[] Signature;
        public readonly Value[] Arguments;

        public CallSpec(
            Value target, string name, Type[] genericTypes,
            Type[] signature, Value[] arguments)
        {
            Target = target;
            Name = name;
            GenericTypes = genericTypes;
            Signature = signature;
            Arguments = arguments;
        }
    }

    /// <summary>
    /// The count must match exactly, so extra values are rejected as well as missing ones.
    /// </summary>
    private static void Need(Message message, int count)
    {
        if (message.Values.Length != count)
            throw new InvalidOperationException("Invalid reflection argument count.");
    }

    /// <summary>
    /// Reusing the request Id lets the caller match each reply to its request; calling this with no
    /// values yields an empty result.
    /// </summary>
    private static Message Result(Message request, params Value[] values)
    {
        return new Message(request.Id, MessageKind.Result, values);
    }

    /// <summary>
    /// The reason is the single string value; Batch reads it back as the first value.
    /// </summary>
    private static Message Fault(Message request, string reason)
    {
        return new Message(request.Id, MessageKind.Fault, Value.String(reason));
    }
}
