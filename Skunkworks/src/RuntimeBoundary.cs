/*
 * Stages reflective method calls, member writes and checkpoint captures into a bounded queue keyed
 * by slot, and runs them on whichever thread calls Pump, so each change lands at a numbered tick.
 * Each request returns a BoundaryReceipt whose state moves from accepted to applied, writing or
 * published, or stops at superseded, cancelled or failed. A newer request for a slot supersedes an
 * incomplete older one. A checkpoint captures source bytes during Pump, then a background task
 * writes them to a temporary folder, moves that folder under revisions and swaps the current
 * pointer file while holding the shared lock. CheckpointImage reads this layout back and checks it
 * against the manifest's sizes and SHA-256 hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

public sealed class RuntimeBoundary : IDisposable
{
    public const string ApiVersion = "0.3-beta";
    /// <summary>
    /// Guards pending, receipts, latest, sources and stopped; each receipt also has its own lock,
    /// taken while this one is held.
    /// </summary>
    private readonly object gate = new object();
    private readonly Queue<Work> pending = new Queue<Work>();
    /// <summary>
    /// Every receipt not yet forgotten, by id; it counts toward the 256 cap, so callers must Forget
    /// completed receipts or Enqueue starts throwing.
    /// </summary>
    private readonly Dictionary<string, BoundaryReceipt> receipts = new Dictionary<string, BoundaryReceipt>();
    /// <summary>
    /// Newest receipt per slot; Enqueue uses it to supersede older work, and Publish uses it to
    /// drop a checkpoint whose slot has since been restaged.
    /// </summary>
    private readonly Dictionary<string, BoundaryReceipt> latest = new Dictionary<string, BoundaryReceipt>();
    private readonly Dictionary<string, Source> sources = new Dictionary<string, Source>();
    private bool stopped;

    /// <summary>
    /// Incremented once by each Pump that runs while not stopped; receipts record it when their
    /// work runs.
    /// </summary>
    public long Tick { get; private set; }

    /// <summary>
    /// The method is resolved here, so a bad name fails at staging rather than at pump time. A Type
    /// target selects a public static method on that type; any other object selects a public
    /// instance method on its runtime type.
    /// </summary>
    public BoundaryReceipt StageCall(string slot, string revision, object target, string method)
    {
        if (target == null) throw new ArgumentNullException("target");
        Type type = target as Type ?? target.GetType();
        MethodInfo info = type.GetMethod(method, BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance), null, Type.EmptyTypes, null);
        // Task-returning methods are refused because the receipt stores whatever Invoke returns,
        // which would be an unfinished task rather than a result.
        if (info == null || info.ContainsGenericParameters || typeof(Task).IsAssignableFrom(info.ReturnType)) throw new ArgumentException("Activation needs a synchronous public parameterless method.");
        // An exception from Invoke reaches Pump's catch, and GetBaseException yields the method's
        // own exception rather than the reflection wrapper.
        return Enqueue(slot, revision, delegate(BoundaryReceipt receipt, long tick) { receipt.Applied(tick, info.Invoke(target is Type ? null : target, null)); });
    }

    public BoundaryReceipt StageSet(string slot, string revision, object target, string member, object value)
    {
        if (target == null) throw new ArgumentNullException("target");
        Type type = target as Type ?? target.GetType();
        BindingFlags flags = BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
        PropertyInfo property = type.GetProperty(member, flags);
        FieldInfo field = type.GetField(member, flags);
        // A public, non-indexed property with a public setter wins; otherwise a public field that
        // is neither readonly nor const; otherwise null.
        Type memberType = property != null && property.GetSetMethod() != null && property.GetIndexParameters().Length == 0 ? property.PropertyType : field != null && !field.IsInitOnly && !field.IsLiteral ? field.FieldType : null;
        if (memberType == null) throw new ArgumentException("Activation needs a writable public member.");
        // Null is accepted only for reference types and Nullable<T>. A non-null value must already
        // be an instance of the member type: a boxed int staged for a long member fails here,
        // because no conversion is attempted.
        if (value == null ? memberType.IsValueType && Nullable.GetUnderlyingType(memberType) == null : !memberType.IsInstanceOfType(value)) throw new ArgumentException("Prepare the exact CLR value type before staging.");
        return Enqueue(slot, revision, delegate(BoundaryReceipt receipt, long tick) {
            // Repeats the setter test from the type check, so the write goes to the same member
            // that was validated.
            if (property != null && property.GetSetMethod() != null) property.SetValue(target is Type ? null : target, value, null);
            else field.SetValue(target is Type ? null : target, value);
            receipt.Applied(tick, value);
        });
    }

    public void RegisterCheckpointSource(string identity, int schemaVersion, object target, string captureMethod)
    {
        // The identity becomes a file name in the checkpoint, hence the strict character check.
        Identifier(identity);
        if (schemaVersion < 1 || target == null) throw new ArgumentException("A source needs a positive schema version and live target.");
        MethodInfo method = target.GetType().GetMethod(captureMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null || method.ReturnType != typeof(byte[])) throw new ArgumentException("Capture must be a public parameterless byte[] method.");
        lock (gate)
        {
            if (stopped) throw new ObjectDisposedException("RuntimeBoundary");
            // The 64-source cap matches the 64-part cap that CheckpointImage.Read enforces.
            if (sources.ContainsKey(identity) || sources.Count >= 64) throw new InvalidOperationException("Duplicate source or 64-source limit.");
            sources.Add(identity, new Source { Id = identity, Version = schemaVersion, Capture = delegate { return (byte[])method.Invoke(target, null); } });
        }
    }

    public void UnregisterCheckpointSource(string identity)
    {
        // Removing an unknown id does nothing; checkpoints already queued keep their own copy of
        // the source list.
        lock (gate) sources.Remove(identity);
    }

    public BoundaryReceipt Checkpoint(string revision, string directory)
    {
        Source[] capturedSources;
        string root = Path.GetFullPath(directory);
        // Ordinal sorting fixes the capture order and manifest order regardless of registration
        // order.
        lock (gate) capturedSources = sources.Values.OrderBy(delegate(Source x) { return x.Id; }, StringComparer.Ordinal).ToArray();
        if (capturedSources.Length == 0) throw new InvalidOperationException("Register world-owned checkpoint sources first.");
        // The slot is the upper-cased full path, so two checkpoints to the same directory written
        // with different letter case share a slot, and the later supersedes the earlier.
        return Enqueue("checkpoint:" + root.ToUpperInvariant(), revision, delegate(BoundaryReceipt receipt, long tick)
        {
            List<CheckpointPart> parts = new List<CheckpointPart>();
            long total = 0;
            foreach (Source source in capturedSources)
            {
                byte[] data = source.Capture() ?? throw new InvalidDataException("Capture returned null: " + source.Id);
                total += data.Length;
                // The running total is checked after each source (268435456 is 256 MiB, the same
                // cap the reader uses), so the source that crosses it fails the receipt before its
                // bytes are copied.
                if (total > 268435456L) throw new InvalidDataException("Checkpoint exceeds 256 MiB.");
                // Copying the bytes keeps later changes made by the source out of the data being
                // written off-thread.
                parts.Add(new CheckpointPart(source.Id, source.Version, (byte[])data.Clone()));
            }
            receipt.Writing(tick);
            // The receipt stays in writing, and so incomplete, until Publish finishes it from the
            // thread pool.
            Task.Run(delegate() { Publish(root, revision, tick, parts, receipt); });
        });
    }

    private BoundaryReceipt Enqueue(string slot, string revision, Action<BoundaryReceipt, long> apply)
    {
        // Checked before taking the lock; blank or overlong values never reach the queue.
        if (string.IsNullOrWhiteSpace(slot) || string.IsNullOrWhiteSpace(revision) || slot.Length > 4096 || revision.Length > 256) throw new ArgumentException("A bounded slot and revision are required.");
        lock (gate)
        {
            if (stopped) throw new ObjectDisposedException("RuntimeBoundary");
            if (pending.Count >= 64 || receipts.Count >= 256) throw new InvalidOperationException("Boundary limit: 64 pending / 256 retained; forget completed receipts.");
            BoundaryReceipt old;
            // Only the receipt is marked; its work item stays queued, and Pump skips it because it
            // is completed.
            if (latest.TryGetValue(slot, out old) && !old.IsCompleted) old.Finish("superseded", "A newer request owns this slot.");
            // The 32-digit hex id is the only form the reader accepts as a pointer.
            BoundaryReceipt receipt = new BoundaryReceipt(Guid.NewGuid().ToString("N"), slot, revision);
            latest[slot] = receipt;
            receipts.Add(receipt.Id, receipt);
            pending.Enqueue(new Work { Receipt = receipt, Apply = delegate(long tick) { apply(receipt, tick); } });
            return receipt;
        }
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for unknown or forgotten ids, here and in
    /// Cancel and Forget.
    /// </summary>
    public BoundaryReceipt GetReceipt(string id) { lock (gate) return receipts[id]; }

    public void Cancel(string id)
    {
        // Has no effect on a completed receipt. Cancelled queued work is skipped by Pump, and a
        // cancelled checkpoint in writing is discarded by Publish.
        lock (gate) receipts[id].Finish("cancelled", "Cancelled by caller.");
    }

    public void Forget(string id)
    {
        lock (gate)
        {
            BoundaryReceipt receipt = receipts[id];
            if (!receipt.IsCompleted) throw new InvalidOperationException("Receipt is pending.");
            receipts.Remove(id);
            BoundaryReceipt current;
            // The slot entry is removed only if it still points at this receipt, so a newer
            // receipt for the slot is untouched.
            if (latest.TryGetValue(receipt.Slot, out current) && current == receipt) latest.Remove(receipt.Slot);
        }
    }

    public void Pump()
    {
        Work[] work;
        lock (gate)
        {
            if (stopped) return;
            // checked makes a tick overflow throw rather than wrap to a negative value.
            Tick = checked(Tick + 1);
            // At most 16 items run per call; with 40 queued, three pumps run 16, 16 and 8. The
            // work runs outside the lock, so other threads can keep staging meanwhile.
            int count = Math.Min(16, pending.Count);
            work = new Work[count];
            for (int index = 0; index < count; ++index) work[index] = pending.Dequeue();
        }
        foreach (Work entry in work)
        {
            if (entry.Receipt.IsCompleted) continue;
            try { entry.Receipt.Begin(Tick); entry.Apply(Tick); }
            catch (Exception error) { entry.Receipt.Finish("failed", error.GetBaseException().Message); }
        }
    }

    private void Publish(string root, string revision, long tick, List<CheckpointPart> parts, BoundaryReceipt receipt)
    {
        // The folder name holds the receipt id, so concurrent publications never share a temporary
        // folder.
        string temporary = Path.Combine(root, "." + receipt.Id + ".tmp");
        try
        {
            Directory.CreateDirectory(temporary);
            XElement manifest = new XElement("checkpoint", new XAttribute("format", 1), new XAttribute("api", ApiVersion), new XAttribute("revision", revision), new XAttribute("tick", tick));
            foreach (CheckpointPart part in parts)
            {
                WriteDurable(Path.Combine(temporary, part.Id + ".bin"), part.Data);
                // The reader verifies each part against this schema, byte count and lowercase hex
                // SHA-256.
                manifest.Add(new XElement("source", new XAttribute("id", part.Id), new XAttribute("schema", part.Version), new XAttribute("bytes", part.Data.Length), new XAttribute("sha256", Hash(part.Data))));
            }
            WriteDurable(Path.Combine(temporary, "checkpoint.xml"), System.Text.Encoding.UTF8.GetBytes(manifest.ToString()));
            lock (gate)
            {
                BoundaryReceipt current;
                // This check and the move and pointer swap happen under the same lock, so Cancel,
                // Dispose or a newer Enqueue cannot interleave with them. An abandoned folder is
                // deleted in finally.
                if (stopped || receipt.IsCompleted || !latest.TryGetValue(receipt.Slot, out current) || current != receipt)
                {
                    receipt.Finish("superseded", "Publication cancelled.");
                    return;
                }
                string revisions = Path.Combine(root, "revisions");
                Directory.CreateDirectory(revisions);
                string destination = Path.Combine(revisions, receipt.Id);
                Directory.Move(temporary, destination);
                string pointer = Path.Combine(root, "current");
                string reserved = Path.Combine(root, receipt.Id + ".pointer.tmp");
                // The new id goes to a separate file first, and is then swapped in whole over
                // current (or moved into place if none exists), so current is never rewritten in
                // place.
                WriteDurable(reserved, System.Text.Encoding.ASCII.GetBytes(receipt.Id));
                if (File.Exists(pointer)) File.Replace(reserved, pointer, null);
                else File.Move(reserved, pointer);
                receipt.Published(destination);
            }
        }
        catch (Exception error) { receipt.Finish("failed", error.GetBaseException().Message); }
        finally { try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); } catch { } }
    }

    /// <summary>
    /// CreateNew makes an existing file an IOException, and Flush(true) asks the OS to flush to
    /// disk before returning.
    /// </summary>
    internal static void WriteDurable(string path, byte[] data)
    {
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(data, 0, data.Length);
            stream.Flush(true);
        }
    }

    internal static string Hash(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    internal static void Identifier(string id)
    {
        // Accepts 1 to 96 ASCII letters, digits, underscores and hyphens, so an id cannot add dots
        // or path separators to the file name built from it.
        if (string.IsNullOrEmpty(id) || id.Length > 96 || id.Any(delegate(char c) { return !((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-'); })) throw new ArgumentException("Use a portable source identity of letters, digits, underscores or hyphens.");
    }

    public Task<CheckpointImage> ReadCheckpoint(string directory)
    {
        // Takes no lock, so it can run during a publication; it reads only the folder that current
        // names.
        return Task.Run<CheckpointImage>(delegate() { return CheckpointImage.Read(Path.GetFullPath(directory)); });
    }

    public void Dispose()
    {
        lock (gate)
        {
            stopped = true;
            // Checkpoints in writing are cancelled too, so their Publish sees a completed receipt
            // and moves nothing. After this, staging and registration throw, and Pump returns at
            // once.
            foreach (BoundaryReceipt receipt in receipts.Values) if (!receipt.IsCompleted) receipt.Finish("cancelled", "Host stopped.");
            pending.Clear();
            sources.Clear();
        }
    }

    private sealed class Work { public BoundaryReceipt Receipt; public Action<long> Apply; }
    private sealed class Source { public string Id; public int Version; public Func<byte[]> Capture; }
}

public sealed class BoundaryReceipt
{
    public string Id { get; private set; }
    public string Slot { get; private set; }
    public string Revision { get; private set; }
    public string State { get { lock (gate) return state; } }
    public string Error { get { lock (gate) return error; } }
    public long Tick { get { lock (gate) return tick; } }
    public object Result { get { lock (gate) return result; } }
    public string PublishedPath { get { lock (gate) return publishedPath; } }
    /// <summary>
    /// Completed means any state other than accepted or writing: applied, published, superseded,
    /// cancelled or failed.
    /// </summary>
    public bool IsCompleted { get { lock (gate) return state != "accepted" && state != "writing"; } }
    private readonly object gate = new object();
    private string state = "accepted";
    private string error = "";
    private long tick;
    private object result;
    private string publishedPath = "";

    internal BoundaryReceipt(string id, string slot, string revision)
    {
        Id = id; Slot = slot; Revision = revision;
    }

    internal void Begin(long at) { lock (gate) tick = at; }
    internal void Applied(long at, object value) { lock (gate) { tick = at; result = value; state = "applied"; } }
    /// <summary>
    /// Does nothing if the receipt was cancelled or superseded while its sources were being
    /// captured.
    /// </summary>
    internal void Writing(long at) { lock (gate) { if (IsCompleted) return; tick = at; state = "writing"; } }
    internal void Published(string path) { lock (gate) { publishedPath = path; state = "published"; } }
    /// <summary>
    /// The first finishing state wins; later calls keep the first state and reason.
    /// </summary>
    internal void Finish(string final, string reason) { lock (gate) { if (IsCompleted) return; state = final; error = reason; } }

    /// <summary>
    /// Returns the invoked result or assigned value for applied receipts and the folder path for
    /// published ones; any other state, including a still-pending one, throws with the state and
    /// reason.
    /// </summary>
    public object EnsureSuccess()
    {
        lock (gate)
        {
            if (state == "applied") return result;
            if (state == "published") return publishedPath;
            throw new InvalidOperationException(state + ": " + error);
        }
    }
}

/// <summary>
/// Holds the array it is given without copying; Checkpoint copies when capturing and GetBytes
/// copies when reading.
/// </summary>
internal sealed class CheckpointPart
{
    public readonly string Id;
    public readonly int Version;
    public readonly byte[] Data;
    public CheckpointPart(string id, int version, byte[] data) { Id = id; Version = version; Data = data; }
}

public sealed class CheckpointImage
{
    private readonly Dictionary<string, CheckpointPart> parts = new Dictionary<string, CheckpointPart>();
    public string Revision { get; private set; }
    public long Tick { get; private set; }

    public byte[] GetBytes(string identity, int schemaVersion)
    {
        // An absent identity throws KeyNotFoundException, and the schema version must match
        // exactly.
        CheckpointPart part = parts[identity];
        if (part.Version != schemaVersion) throw new InvalidDataException("Checkpoint schema version differs: " + identity);
        return (byte[])part.Data.Clone();
    }

    internal static CheckpointImage Read(string root)
    {
        string pointer = File.ReadAllText(Path.Combine(root, "current"));
        // Only a bare 32-digit hex id passes, so only that id is combined into the revisions path.
        if (!Guid.TryParseExact(pointer, "N", out _)) throw new InvalidDataException("Invalid checkpoint pointer.");
        string directory = Path.Combine(root, "revisions", pointer);
        string manifestPath = Path.Combine(directory, "checkpoint.xml");
        // The manifest is limited to 131072 bytes (128 KiB) before parsing, and it is parsed with
        // DTDs prohibited and no resolver.
        if (new FileInfo(manifestPath).Length > 131072L) throw new InvalidDataException("Checkpoint manifest exceeds limit.");
        XElement manifest;
        using (XmlReader reader = XmlReader.Create(manifestPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            manifest = XElement.Load(reader);
        // A missing or unparseable format, revision or tick attribute makes its explicit cast
        // throw.
        if (manifest.Name != "checkpoint" || (int)manifest.Attribute("format") != 1) throw new InvalidDataException("Unsupported checkpoint format.");
        CheckpointImage image = new CheckpointImage { Revision = (string)manifest.Attribute("revision"), Tick = (long)manifest.Attribute("tick") };
        long total = 0;
        foreach (XElement source in manifest.Elements("source"))
        {
            string parsedId = (string)source.Attribute("id");
            RuntimeBoundary.Identifier(parsedId);
            int version = (int)source.Attribute("schema");
            long declared = (long)source.Attribute("bytes");
            total += declared;
            // Applies the writer's limits. The declared total is summed before any file is read,
            // so parts declared at 200 MiB and 100 MiB fail on the second one (300 MiB exceeds 256
            // MiB).
            if (version < 1 || declared < 0 || total > 268435456L || image.parts.Count >= 64 || image.parts.ContainsKey(parsedId)) throw new InvalidDataException("Invalid checkpoint source inventory.");
            string path = Path.Combine(directory, parsedId + ".bin");
            // The length is compared before the file is read, and the hash after.
            if (new FileInfo(path).Length != declared) throw new InvalidDataException("Checkpoint source length differs: " + parsedId);
            byte[] data = File.ReadAllBytes(path);
            if (RuntimeBoundary.Hash(data) != (string)source.Attribute("sha256")) throw new InvalidDataException("Checkpoint source hash differs: " + parsedId);
            image.parts.Add(parsedId, new CheckpointPart(parsedId, version, data));
        }
        if (image.parts.Count == 0) throw new InvalidDataException("Checkpoint has no sources.");
        return image;
    }
}
