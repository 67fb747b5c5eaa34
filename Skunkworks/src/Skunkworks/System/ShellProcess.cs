/*
 * Runs a console program inside a Windows pseudo console and carries its text both ways. Input
 * goes through a bounded queue to a writer thread. A reader thread decodes output as UTF-8 and
 * passes it to a callback. The child process is placed in a job object before it is resumed.
 * Dispose tears the pieces down in a fixed order so that both threads can stop. ShellStartup
 * prepares the environment block and reports what the startup script writes to its status file.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Skunkworks.System {
internal sealed class ShellProcess : IDisposable {
	private FileStream input, output;
	private IntPtr console, process, job, writerHandle;
	private Thread reader, writer;
	/// <summary>
	/// Guards inputQueue, queued, error, writerHandle and the disposal of wake; Send, WriteLoop,
	/// SetError and Dispose all take it.
	/// </summary>
	private readonly object inputGate = new object();
	private readonly Queue<string> inputQueue = new Queue<string>();
	private readonly AutoResetEvent wake = new AutoResetEvent(false);
	/// <summary>
	/// stopping ends the writer loop and stops errors from being recorded during teardown; closed
	/// ends the reader loop and is only set after the pseudo console is closed, so late output is
	/// still read.
	/// </summary>
	private volatile bool stopping, closed;
	private string error = "";
	/// <summary>
	/// Total characters waiting in inputQueue, kept at or below 65536 by Send.
	/// </summary>
	private int queued;
	private readonly Action<char[], int> receive;
	public int ProcessId { get; private set; }
	public string Error { get { lock (inputGate) return error; } }

	public ShellProcess(string executable, string directory, string environment, int columns, int rows, Action<char[], int> receive, string arguments = "") {
		this.receive = receive;
		if (!File.Exists(executable)) throw new FileNotFoundException("Shell executable not found: " + executable, executable);
		IntPtr inRead = IntPtr.Zero, inWrite = IntPtr.Zero, outRead = IntPtr.Zero, outWrite = IntPtr.Zero, attributes = IntPtr.Zero, env = IntPtr.Zero, thread = IntPtr.Zero;
		bool initialized = false;
		try {
			ConPtyNative.SECURITY_ATTRIBUTES security = new ConPtyNative.SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<ConPtyNative.SECURITY_ATTRIBUTES>(), bInheritHandle = false };
			Check(ConPtyNative.CreatePipe(out inRead, out inWrite, ref security, 0));
			Check(ConPtyNative.CreatePipe(out outRead, out outWrite, ref security, 0));
			// The pseudo console reads from inRead and writes to outWrite; this side keeps inWrite
			// and outRead.
			HResult(ConPtyNative.CreatePseudoConsole(new ConPtyNative.COORD((short)columns, (short)rows), inRead, outWrite, 0, out console));
			// The local copies of the console's pipe ends are closed so that the output pipe can
			// report that it has broken once the console closes.
			Close(ref inRead); Close(ref outWrite);
			IntPtr size = IntPtr.Zero;
			// With a null list this call only reports the required size, so its failure return is
			// expected and not checked.
			ConPtyNative.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
			attributes = Marshal.AllocHGlobal(size);
			Check(ConPtyNative.InitializeProcThreadAttributeList(attributes, 1, 0, ref size));
			initialized = true;
			Check(ConPtyNative.UpdateProcThreadAttribute(attributes, 0, (IntPtr)0x20016, console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero));
			ConPtyNative.STARTUPINFOEX start = new ConPtyNative.STARTUPINFOEX { lpAttributeList = attributes };
			start.StartupInfo.cb = Marshal.SizeOf<ConPtyNative.STARTUPINFOEX>();
			start.StartupInfo.dwFlags = 0x100;
			env = Marshal.StringToHGlobalUni(environment);
			job = ConPtyNative.CreateJobObjectW(IntPtr.Zero, IntPtr.Zero);
			Check(job != IntPtr.Zero);
			ConPtyNative.JOB_EXTENDED_LIMIT limit = new ConPtyNative.JOB_EXTENDED_LIMIT();
			limit.BasicLimitInformation.LimitFlags = 0x2000;
			Check(ConPtyNative.SetInformationJobObject(job, 9, ref limit, (uint)Marshal.SizeOf<ConPtyNative.JOB_EXTENDED_LIMIT>()));
			ConPtyNative.PROCESS_INFORMATION pi;
			Check(ConPtyNative.CreateProcessW(executable, new StringBuilder(Quote(executable) + (arguments.Length == 0 ? "" : " " + arguments)), IntPtr.Zero, IntPtr.Zero, false,
				0x80000 | 0x400 | 0x4, env, directory, ref start, out pi));
			process = pi.hProcess; thread = pi.hThread; ProcessId = checked((int)pi.dwProcessId);
			Check(ConPtyNative.AssignProcessToJobObject(job, process));
			// Ownership of the handle moves to the FileStream; zeroing the local keeps the finally
			// block from closing it a second time.
			input = new FileStream(new SafeFileHandle(inWrite, true), FileAccess.Write, 4096, false); inWrite = IntPtr.Zero;
			output = new FileStream(new SafeFileHandle(outRead, true), FileAccess.Read, 8192, false); outRead = IntPtr.Zero;
			reader = new Thread(ReadLoop) { IsBackground = true, Name = "Skunkworks terminal reader" };
			writer = new Thread(WriteLoop) { IsBackground = true, Name = "Skunkworks terminal writer" };
			reader.Start(); writer.Start();
			// The thread is resumed only after job assignment and thread start-up, so the child
			// runs only while it is inside the job; ResumeThread returns uint.MaxValue on failure.
			Check(ConPtyNative.ResumeThread(thread) != uint.MaxValue);
		} catch {
			// Dispose checks each handle and object for zero or null, so it can release whatever
			// was created before the failure.
			Dispose();
			throw;
		} finally {
			// Runs on both paths: the thread handle, the attribute list and the environment block
			// are not needed once the process exists or creation has failed.
			Close(ref thread); Close(ref inRead); Close(ref inWrite); Close(ref outRead); Close(ref outWrite);
			if (initialized) ConPtyNative.DeleteProcThreadAttributeList(attributes);
			if (attributes != IntPtr.Zero) Marshal.FreeHGlobal(attributes);
			if (env != IntPtr.Zero) Marshal.FreeHGlobal(env);
		}
	}

	/// <summary>
	/// Wraps the value in quotes, doubling backslashes that come before a quote or the end. For
	/// example, a\"b becomes "a\\\"b" and d\ becomes "d\\", while x\y stays "x\y".
	/// </summary>
	public static string Quote(string value) {
		StringBuilder result = new StringBuilder("\"");
		int slashes = 0;
		foreach (char c in value) {
			if (c == '\\') { slashes++; continue; }
			result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
			slashes = 0;
			result.Append(c);
		}
		return result.Append('\\', slashes * 2).Append('"').ToString();
	}

	/// <summary>
	/// Polls without waiting: a result of 258 returns false with code 0, and any result other than
	/// 0 or 258 throws.
	/// </summary>
	public bool TryExit(out int code) {
		code = 0;
		uint wait = ConPtyNative.WaitForSingleObject(process, 0);
		if (wait == 258) return false;
		Check(wait == 0);
		uint exitCode;
		Check(ConPtyNative.GetExitCodeProcess(process, out exitCode));
		code = (int)exitCode;
		return true;
	}

	public void Resize(int columns, int rows) {
		HResult(ConPtyNative.ResizePseudoConsole(console, new ConPtyNative.COORD((short)columns, (short)rows)));
	}

	/// <summary>
	/// Empty or null text is ignored. Text that would push queued past 65536 is rejected whole. For
	/// example, with 65000 queued, 600 characters throws because only 536 remain.
	/// </summary>
	public void Send(string text) {
		if (string.IsNullOrEmpty(text)) return;
		lock (inputGate) {
			// After an I/O error the writer has ended and disposed the wake event.
			if (stopping || error.Length != 0) throw new InvalidOperationException("Shell is stopping");
			if (text.Length > 65536 - queued) throw new InvalidOperationException("Terminal input queue is full");
			inputQueue.Enqueue(text);
			queued += text.Length;
			wake.Set();
		}
	}

	private void WriteLoop() {
		try {
			// The handle from GetCurrentThread only refers to the calling thread, so a real handle
			// is duplicated to let Dispose cancel a Write that is blocked.
			Check(ConPtyNative.DuplicateHandle(ConPtyNative.GetCurrentProcess(), ConPtyNative.GetCurrentThread(), ConPtyNative.GetCurrentProcess(), out IntPtr handle, 0, false, 2));
			// It is stored under the lock so that Dispose never cancels through a handle that the
			// finally block has already closed.
			lock (inputGate) writerHandle = handle;
			while (!stopping) {
				string text = null;
				lock (inputGate)
					if (inputQueue.Count != 0) {
						text = inputQueue.Dequeue();
						queued -= text.Length;
					}
				// The 25 ms timeout lets the loop notice stopping even if no wake signal arrives.
				if (text == null) wake.WaitOne(25);
				else {
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					input.Write(bytes, 0, bytes.Length);
					input.Flush();
				}
			}
		} catch (Exception exception) {
			// Failures during teardown come from cancelled I/O and are not reported as errors.
			if (!stopping) SetError(exception);
		} finally {
			// The writer owns wake once it has started, so it disposes the event here; Dispose
			// catches ObjectDisposedException for this case.
			lock (inputGate) { Close(ref writerHandle); wake.Dispose(); }
		}
	}

	private void ReadLoop() {
		byte[] bytes = new byte[8192];
		char[] chars = new char[8192];
		Decoder decoder = Encoding.UTF8.GetDecoder();
		try {
			while (!closed) {
				uint available;
				// Peeking first keeps Read from blocking when no data is waiting, so the loop can
				// check closed every 5 ms.
				if (!ConPtyNative.PeekNamedPipe(output.SafeFileHandle, IntPtr.Zero, 0, IntPtr.Zero, out available, IntPtr.Zero)) {
					int error = Marshal.GetLastWin32Error();
					// Error codes 109 and 232 end the loop normally instead of being reported.
					if (error == 109 || error == 232) break;
					throw new Win32Exception(error);
				}
				if (available == 0) { Thread.Sleep(5); continue; }
				int count = output.Read(bytes, 0, Math.Min(bytes.Length, (int)Math.Min(available, int.MaxValue)));
				if (count == 0) break;
				// The decoder keeps an incomplete multibyte sequence until the next read, so
				// characters are never split across callbacks.
				int result = decoder.GetChars(bytes, 0, count, chars, 0);
				// The chars buffer is reused on the next pass, so receive runs on this thread and
				// must consume the data before it returns.
				receive(chars, result);
			}
			// Flushes any bytes the decoder still holds once the pipe ends.
			int final = decoder.GetChars(new byte[0], 0, 0, chars, 0, true);
			if (final != 0) receive(chars, final);
		} catch (Exception exception) { if (!stopping) SetError(exception); }
	}

	private void SetError(Exception failure) { lock (inputGate) error = failure.Message; }

	public void Dispose() {
		// A second call returns at once.
		if (stopping) return;
		stopping = true;
		Close(ref job);
		if (process != IntPtr.Zero) ConPtyNative.TerminateProcess(process, 0);
		lock (inputGate) {
			if (writerHandle != IntPtr.Zero) ConPtyNative.CancelSynchronousIo(writerHandle);
			if (writer != null && writer.IsAlive) try { wake.Set(); } catch (ObjectDisposedException) {}
		}
		// The writer is joined before input is disposed so that the stream is not closed during a
		// Write. Each join waits at most two seconds.
		if (writer != null) writer.Join(2000);
		input?.Dispose(); input = null;
		// The console is closed before closed is set, so the reader drains the final output until
		// the pipe breaks.
		if (console != IntPtr.Zero) { ConPtyNative.ClosePseudoConsole(console); console = IntPtr.Zero; }
		closed = true;
		if (reader != null) reader.Join(2000);
		output?.Dispose(); output = null;
		Close(ref process);
		// When the constructor failed before the writer thread was created, no thread will dispose
		// wake, so it is disposed here.
		if (writer == null) wake.Dispose();
		ProcessId = 0;
	}

	private static void Close(ref IntPtr handle) { if (handle != IntPtr.Zero) { ConPtyNative.CloseHandle(handle); handle = IntPtr.Zero; } }
	private static void Check(bool success) { if (!success) throw new Win32Exception(Marshal.GetLastWin32Error()); }
	private static void HResult(int result) { if (result != 0) Marshal.ThrowExceptionForHR(result); }
}

internal sealed class ShellStartup : IDisposable {
	private readonly string statusFile;
	public string State { get; private set; }
	public IDictionary Environment { get; }
	public string Diagnostic { get; private set; } = "";

	/// <summary>
	/// Copies the source case-insensitively and drops any inherited status variable. A status file
	/// path is set only when both variable names and a startup value are non-empty, and the GUID in
	/// the name keeps each run's path unique.
	/// </summary>
	public ShellStartup(IDictionary source, string directory, string startupVariable = "", string statusVariable = "") {
		Dictionary<string, string> environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (DictionaryEntry entry in source) environment[entry.Key.ToString()] = entry.Value?.ToString() ?? "";
		if (statusVariable.Length != 0) environment.Remove(statusVariable);
		State = "None";
		if (startupVariable.Length != 0 && statusVariable.Length != 0 && environment.TryGetValue(startupVariable, out string startup) && !string.IsNullOrEmpty(startup)) {
			string stateDirectory = Path.Combine(directory, "Terminal");
			Directory.CreateDirectory(stateDirectory);
			statusFile = Path.Combine(stateDirectory, "boot-" + Guid.NewGuid().ToString("N") + ".status");
			environment[statusVariable] = statusFile;
			State = "Pending";
		}
		Environment = environment;
	}

	/// <summary>
	/// Returns true once, when the state leaves Pending. Exactly "ready\n" means Ready. Content
	/// starting with "failed\n" means Failed, with the rest as Diagnostic. Anything else, including
	/// a partly written file or an IO or access error, keeps it pending.
	/// </summary>
	public bool Poll() {
		if (State != "Pending") return false;
		try {
			if (!File.Exists(statusFile)) return false;
			string contents = File.ReadAllText(statusFile);
			if (contents == "ready\n") { State = "Ready"; return true; }
			if (!contents.StartsWith("failed\n", StringComparison.Ordinal)) return false;
			State = "Failed"; Diagnostic = contents.Substring(7); return true;
		} catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}

	public static void EnsureScript(string template, string destination) {
		if (File.Exists(destination)) return;
		using (FileStream source = File.OpenRead(template))
			try {
				// CreateNew fails if the file already exists. When that happens and the
				// destination is found to exist, the error is ignored as a concurrent copy.
				using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
			} catch (IOException) {
				if (!File.Exists(destination)) throw;
			}
	}

	public void Dispose() {
		if (statusFile == null) return;
		// The status file and its ".tmp" sibling are both removed, and failures are ignored.
		try { File.Delete(statusFile); File.Delete(statusFile + ".tmp"); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}
}
}
