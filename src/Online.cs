/*
 * Keeps a Flash game client up to date and then starts it. Main picks live or dev mode and runs
 * PatchForm, whose background thread checks a signed manifest with FetchManifest, compares SHA-256
 * hashes of local files and downloads changed ones with Fetch. That thread may also replace the
 * launcher itself, in which case Main only restarts it. Otherwise Main checks the install,
 * registers the game folder with Flash Player's configuration, and starts the player up to three
 * times, using Brand and GameWatcher to retitle the window and decide whether an early exit
 * deserves a retry. Dir is chosen once at type initialisation and every file path and the log go
 * through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

internal static class Online
{
	// SOLDEREN_SERVIDOR aponta o lançador para outro servidor de atualizações.
	static readonly string PatchUrl = Environment.GetEnvironmentVariable("SOLDEREN_SERVIDOR") ?? "http://203.0.113.10:8888/patch/";
	const string GameExe = "RotMG_Solderen_Game.exe";
	const string ClientSwf = "client.swf";
	const string ClientSwfDev = "client_dev.swf";
	static readonly Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
	static readonly Icon iconSmall = new Icon(icon, 16, 16);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr h, string text);
	[DllImport("user32.dll")] static extern bool SetMenu(IntPtr h, IntPtr menu);
	[DllImport("user32.dll")] static extern bool DrawMenuBar(IntPtr h);
	[DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
	const int WM_SETICON = 0x80;

	static readonly string LegacyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RotMG_Solderen");

	// %LOCALAPPDATA% pode apontar para uma diretoria só de leitura, onde o Flash não consegue guardar nada;
	// por isso prefere-se uma diretoria que se consiga escrever.
	public static string Dir = ChooseDir();
	/// <summary>
	/// Tests whether the "Jogo" folder beside the executable can be written by creating, writing
	/// and deleting an empty marker file. Any failure returns LegacyDir, whose writability is not
	/// tested.
	/// </summary>
	static string ChooseDir()
	{
		string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Jogo");
		try { Directory.CreateDirectory(dir); string t = Path.Combine(dir, ".escrita"); File.WriteAllText(t, ""); File.Delete(t); return dir; }
		catch { return LegacyDir; }	// a pasta ao lado do lançador nem sempre se consegue escrever
	}

	// A diretoria antiga ficaria parada no disco dos jogadores.
	public static void RemoveLegacyInstall()
	{
		// Returns early when Dir is the legacy folder itself, so the active install is never
		// deleted. The comparison ignores case because Windows paths do.
		if (string.Equals(Dir, LegacyDir, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(LegacyDir)) return;
		try { Directory.Delete(LegacyDir, true); } catch { }	// o que estiver em uso fica até ao próximo arranque
	}

	[STAThread]
	static void Main()
	{
		Application.EnableVisualStyles();
		// SOLDEREN_ESCOLHA forces the mode when it is exactly "live" or "dev". Any other value,
		// including an unset variable, falls back to dev if Shift is held at startup and live
		// otherwise.
		string mode = Environment.GetEnvironmentVariable("SOLDEREN_ESCOLHA");
		if (mode != "live" && mode != "dev") mode = (Control.ModifierKeys & Keys.Shift) != 0 ? "dev" : "live";
		try
		{
			Directory.CreateDirectory(Dir);
			CleanOldLauncher();

			var form = new PatchForm(mode == "dev");
			Application.Run(form);
			// After a self-update the new launcher is started and this process ends without
			// opening the game; the new instance repeats the update check.
			if (form.RestartWith != null) { Process.Start(form.RestartWith); return; }
			// Only the live executable and live SWF are checked, so a failed update still launches
			// if an earlier install exists.
			if (!GameInstalled()) { MessageBox.Show("Não foi possível descarregar o jogo. Verifica a ligação à internet e tenta de novo.", "RotMG Solderen", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

			bool dev = mode == "dev";
			// Dev mode also needs the dev SWF, which is only kept in dev mode, and something
			// accepting connections on the local port.
			if (dev && (!File.Exists(Path.Combine(Dir, ClientSwfDev)) || !PatchForm.LocalServerRunning()))
			{
				MessageBox.Show("Dev Server: o servidor local não está ligado neste PC.\nLiga-o com ServidorLocal\\RotMG Local.exe e tenta de novo.", "RotMG Solderen - Dev Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// Legacy cleanup and Flash configuration run only after every check has passed, just
			// before launch.
			RemoveLegacyInstall();
			TrustFolder(Dir);

			string exe = Path.Combine(Dir, GameExe);
			string swf = Path.Combine(Dir, dev ? ClientSwfDev : ClientSwf);
			string title = dev ? "RotMG Solderen - Dev Server" : "RotMG Solderen";

			// Às vezes o Flash não chega a mostrar a janela; há que repetir.
			for (int tent = 0; tent < 3; tent++)
			{
				Log("a abrir o jogo (" + mode + "), tentativa " + (tent + 1));
				// The SWF path is quoted so a folder containing spaces reaches the player as one
				// argument.
				Process p = Process.Start(new ProcessStartInfo(exe, "\"" + swf + "\"") { WorkingDirectory = Dir });
				// Brand returns false only for a quick exit the player did not cause. That
				// triggers another attempt, up to three in total, followed by the warning.
				if (Brand(p, title)) return;
			}
			MessageBox.Show("O jogo não conseguiu arrancar. Tenta abrir de novo.", "RotMG Solderen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		catch (Exception ex)
		{
			Log("erro: " + ex);
			MessageBox.Show(ex.Message, "RotMG Solderen - erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	// Escreve o título e acompanha a janela até o jogo fechar. Um fecho pelo jogador ou um jogo que
	// correu mais de um minuto não leva a repetir o arranque.
	static bool Brand(Process p, string title)
	{
		// Polls 150 times at 100 ms, about 15 seconds, waiting for the player to expose a main
		// window.
		for (int i = 0; i < 150; i++)
		{
			Thread.Sleep(100);
			p.Refresh();
			if (p.HasExited) { Log("o Flash fechou antes de mostrar a janela"); return false; }
			if (p.MainWindowHandle == IntPtr.Zero) continue;

			SetMenu(p.MainWindowHandle, IntPtr.Zero);	// o standalone deixa sempre uma barra Debug/Controls/Help por cima do jogo
			DrawMenuBar(p.MainWindowHandle);

			var watcher = new GameWatcher(p, title);
			// Blocks on a nested message loop, which the hooks need to receive events, until
			// GameWatcher calls ExitThread.
			Application.Run(watcher);	// corre até o jogo fechar; é esta chamada que trata do SetWindowText
			Log("jogo fechou após " + (int)watcher.Lifetime.TotalSeconds + " s; fechado pelo jogador: " + watcher.ClosedByUser);
			// For example, a game that lasted 45 s without a close gesture returns false and is
			// retried. One that lasted 90 s, or was closed by the player, returns true.
			return watcher.ClosedByUser || watcher.Lifetime.TotalSeconds > 60;	// um jogo que dura pouco é um erro e vale a pena repetir
		}
		// If no window appeared within the wait, a process that is still running counts as success
		// so no second copy is started; one that already exited counts as failure.
		return !p.HasExited;
	}

	// Conta como fecho pelo jogador um clique no X ou um Alt+F4 pouco antes de o jogo acabar.
	class GameWatcher : ApplicationContext
	{
		/// <summary>
		/// Installs global low-level mouse and keyboard hooks to spot close gestures aimed at the
		/// game window, and uses a UI timer to reapply the title and icons until the process ends.
		/// </summary>
		[DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr mod, int thread);
		[DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
		[DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
		[DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
		[DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
		[DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);
		[DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
		[StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
		[StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
		[StructLayout(LayoutKind.Sequential)] struct MSLL { public POINT pt; public int data, flags, time; public IntPtr extra; }
		[StructLayout(LayoutKind.Sequential)] struct KBLL { public int vk, scan, flags, time; public IntPtr extra; }
		delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);

		readonly Process game;
		readonly IntPtr wnd;
		readonly string title;
		/// <summary>
		/// The delegates are kept in fields so the garbage collector cannot reclaim them while
		/// native hooks still call them.
		/// </summary>
		readonly HookProc mouseProc, keyProc;
		readonly IntPtr mouseHook, keyHook;
		readonly DateTime start = DateTime.Now;
		readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Starting at MinValue makes ClosedByUser false unless a close gesture was actually
		/// recorded.
		/// </summary>
		DateTime closeIntent = DateTime.MinValue;
		public bool ClosedByUser;
		public TimeSpan Lifetime;

		const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_LBUTTONDOWN = 0x0201, WM_SYSKEYDOWN = 0x0104, WM_KEYDOWN = 0x0100, VK_F4 = 0x73, VK_CONTROL = 0x11;

		public GameWatcher(Process p, string t)
		{
			game = p; wnd = p.MainWindowHandle; title = t;
			mouseProc = OnMouse; keyProc = OnKey;
			// Passes the current module handle and thread id 0, so the hooks see input for every
			// thread on the desktop.
			IntPtr hMod = GetModuleHandle(null);
			mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, hMod, 0);
			keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, keyProc, hMod, 0);
			timer.Interval = 250;
			timer.Tick += (s, e) => Tick();
			timer.Start();
			// The first Tick runs immediately, so the title and icons are applied without waiting
			// 250 ms.
			Tick();
		}

		void Tick()
		{
			game.Refresh();
			if (game.HasExited)
			{
				Lifetime = DateTime.Now - start;
				// A gesture within 10 seconds of the exit counts. For example, a click on X at
				// 12:00:00 followed by an exit at 12:00:07 gives 7 < 10, so ClosedByUser is true.
				ClosedByUser = (DateTime.Now - closeIntent).TotalSeconds < 10;
				// The hooks are removed before ExitThread ends the loop started in Brand.
				timer.Stop(); UnhookWindowsHookEx(mouseHook); UnhookWindowsHookEx(keyHook);
				ExitThread();
			}
			else
			{
				SetWindowText(wnd, title);
				// wParam 1 sets the large icon and 0 sets the small one, both taken from the
				// launcher executable.
				SendMessage(wnd, WM_SETICON, (IntPtr)1, icon.Handle);
				SendMessage(wnd, WM_SETICON, IntPtr.Zero, iconSmall.Handle);
				// After the first 10 seconds, polling slows from every 250 ms to once a second.
				if ((DateTime.Now - start).TotalSeconds > 10) timer.Interval = 1000;
			}
		}

		IntPtr OnMouse(int code, IntPtr w, IntPtr l)
		{
			if (code >= 0 && w == (IntPtr)WM_LBUTTONDOWN)
			{
				var m = (MSLL)Marshal.PtrToStructure(l, typeof(MSLL));
				RECT r;
				// A left press inside the 60×40-pixel box at the window's top-right corner counts
				// as close intent. The click itself is still passed on.
				if (GetWindowRect(wnd, out r) && m.pt.X >= r.R - 60 && m.pt.X <= r.R && m.pt.Y >= r.T && m.pt.Y <= r.T + 40) closeIntent = DateTime.Now;
			}
			return CallNextHookEx(mouseHook, code, w, l);
		}

		IntPtr OnKey(int code, IntPtr w, IntPtr l)
		{
			if (code >= 0)
			{
				var k = (KBLL)Marshal.PtrToStructure(l, typeof(KBLL));
				// Alt+F4 arrives as a system key-down; it only counts while the game window is in
				// the foreground.
				if (w == (IntPtr)WM_SYSKEYDOWN && k.vk == VK_F4 && GetForegroundWindow() == wnd) closeIntent = DateTime.Now;
				else if ((w == (IntPtr)WM_KEYDOWN || w == (IntPtr)WM_SYSKEYDOWN) && GetForegroundWindow() == wnd && (k.vk == 0x57 || k.vk == 0x51 || k.vk == 0x4F) && (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0)
				{
					return (IntPtr)1;	// o Ctrl+W/Q/O não chega ao standalone
				}
			}
			return CallNextHookEx(keyHook, code, w, l);
		}
	}

	/// <summary>
	/// Kind is file, devfile or launcher; Name is both the relative local path and the last URL
	/// segment; Sha is lowercase hex.
	/// </summary>
	public class Entry { public string Kind, Name, Sha; public long Size; }

	public static void Log(string msg)
	{
		// Nunca pode rebentar o lançador por causa de um registo.
		try
		{
			string log = Path.Combine(Dir, "lancador.log");
			// Once the log exceeds 200000 bytes it is deleted and starts again empty.
			if (File.Exists(log) && new FileInfo(log).Length > 200000) File.Delete(log);
			File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
		}
		catch { }
	}

	static void CleanOldLauncher()
	{
		// Removes the ".old" copy left by a self-update in PatchForm.Work; the deletion fails
		// silently while that file is still locked.
		try { File.Delete(Application.ExecutablePath + ".old"); } catch { }
	}

	public static bool GameInstalled() { return File.Exists(Path.Combine(Dir, GameExe)) && File.Exists(Path.Combine(Dir, ClientSwf)); }

	static void TrustFolder(string dir)
	{
		// Overwrites the trust file on every launch so it names the current Dir as a trusted
		// location for Flash Player.
		string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Macromedia\Flash Player\#Security\FlashPlayerTrust");
		Directory.CreateDirectory(trust);
		File.WriteAllText(Path.Combine(trust, "rotmg_solderen.cfg"), dir + Environment.NewLine);

		// Sem isto cada exceção Flash abriria uma janela de erro.
		string mm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg");
		string current = File.Exists(mm) ? File.ReadAllText(mm) : "";
		// The setting is appended only when the key is absent. A newline is added first when
		// existing content lacks one, so the setting starts on its own line.
		if (!current.Contains("SuppressDebuggerExceptionDialogs"))
			File.AppendAllText(mm, (current.Length > 0 && !current.EndsWith("\n") ? Environment.NewLine : "") + "SuppressDebuggerExceptionDialogs=1" + Environment.NewLine);
	}

	// A lista vem assinada: sem a chave privada ninguém consegue fazer o lançador seguir para outro binário,
	// nem com o servidor comprometido.
	public static List<Entry> FetchManifest()
	{
		byte[] data = Download(PatchUrl + "manifest.txt", null, 8000);
		// The signature is Base64 text; Trim removes surrounding whitespace such as a trailing
		// newline before decoding.
		byte[] sig = Convert.FromBase64String(Encoding.ASCII.GetString(Download(PatchUrl + "manifest.sig", null, 8000)).Trim());
		using (var rsa = RSA.Create())
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("chave_publica.xml"))
			using (var reader = new StreamReader(stream))
				rsa.FromXmlString(reader.ReadToEnd());
			// The raw bytes are checked before any parsing. A bad signature throws, and Work then
			// shows the message and downloads nothing.
			if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new Exception("a lista de atualizações não tem uma assinatura válida");
		}

		var list = new List<Entry>();
		foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
		{
			// Each line must be "kind name sha size" separated by single spaces, so names cannot
			// contain spaces. Trim removes the carriage return from CRLF lines.
			var parts = line.Trim().Split(' ');
			if (parts.Length != 4 || (parts[0] != "file" && parts[0] != "devfile" && parts[0] != "launcher")) continue;
			// A non-numeric size makes long.Parse throw, which aborts the whole update.
			list.Add(new Entry { Kind = parts[0], Name = parts[1], Sha = parts[2].ToLowerInvariant(), Size = long.Parse(parts[3]) });
		}
		return list;
	}

	public static string Sha256(string path)
	{
		// A missing file returns an empty string, which differs from any non-empty manifest hash,
		// so missing files are queued for download.
		if (!File.Exists(path)) return "";
		using (var fs = File.OpenRead(path))
		using (var sha = SHA256.Create())
			return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
	}

	public static byte[] Download(string url, Action<long, long> progress, int timeout)
	{
		// Timeout limits the wait for the response and ReadWriteTimeout limits each 30-second
		// read. The progress callback gets bytes so far and ContentLength, which is -1 when the
		// server does not send it.
		var req = (HttpWebRequest)WebRequest.Create(url);
		req.Timeout = timeout;
		req.ReadWriteTimeout = 30000;
		req.Headers.Add("Cache-Control", "no-cache");
		using (var resp = req.GetResponse())
		using (var stream = resp.GetResponseStream())
		using (var ms = new MemoryStream())
		{
			var buf = new byte[65536];
			int n;
			while ((n = stream.Read(buf, 0, buf.Length)) > 0)
			{
				ms.Write(buf, 0, n);
				if (progress != null) progress(ms.Length, resp.ContentLength);
			}
			return ms.ToArray();
		}
	}

	// Descarrega primeiro para .tmp e só substitui depois de verificar o hash.
	public static void Fetch(Entry e, string dest, Action<long, long> progress)
	{
		// EscapeDataString also encodes slashes, so a name containing a subfolder is requested as
		// a single path segment.
		byte[] data = Download(PatchUrl + Uri.EscapeDataString(e.Name), progress, 15000);
		string sha;
		using (var s = SHA256.Create())
			sha = BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
		// The hash is checked on the in-memory data before the disk is touched, so a bad download
		// leaves the existing file untouched.
		if (sha != e.Sha) throw new Exception(e.Name + " chegou corrompido");
		File.WriteAllBytes(dest + ".tmp", data);
		// File.Move does not overwrite, so the old file is deleted first.
		if (File.Exists(dest)) File.Delete(dest);
		File.Move(dest + ".tmp", dest);
	}
}

internal class PatchForm : Form
{
	readonly Label status = new Label();
	readonly ProgressBar bar = new ProgressBar();
	/// <summary>
	/// Set only after the running executable has been swapped for the new copy; Main reads it once
	/// the form has closed.
	/// </summary>
	public string RestartWith;
	readonly bool devMode;

	public PatchForm(bool dev)
	{
		devMode = dev;
		Text = "RotMG Solderen";
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);	// também aparece na barra de tarefas
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(380, 90);
		status.SetBounds(16, 14, 348, 22); status.Text = "A verificar atualizações...";
		bar.SetBounds(16, 44, 348, 22);
		Controls.Add(status); Controls.Add(bar);
		// The work starts after Shown, so the window handle exists before BeginInvoke is called
		// from the background thread.
		Shown += (s, e) => new Thread(Work) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Queues UI updates onto the form's thread; calls that fail after the form is gone are
	/// ignored.
	/// </summary>
	void Ui(Action a) { try { BeginInvoke(a); } catch { } }

	void Work()
	{
		string problem = null;
		try
		{
			var manifest = Online.FetchManifest();
			string self = Application.ExecutablePath;
			var missing = new List<Online.Entry>();
			foreach (var e in manifest)
			{
				// With SOLDEREN_TESTE set to 1, launcher entries are ignored, so no
				// self-replacement or restart happens.
				if (e.Kind == "launcher" && Environment.GetEnvironmentVariable("SOLDEREN_TESTE") == "1") continue;	// em teste o lançador não se atualiza

				// A launcher entry is compared against the running executable instead of a file
				// under Dir.
				string local = e.Kind == "launcher" ? self : Path.Combine(Online.Dir, e.Name);
				// Outside dev mode, any dev file is deleted and skipped rather than downloaded.
				if (e.Kind == "devfile" && !devMode) { try { File.Delete(local); } catch { } continue; }	// o cliente de desenvolvimento não se larga no disco dos jogadores
				if (Online.Sha256(local) != e.Sha) missing.Add(e);
			}

			int n = 0;
			foreach (var e in missing)
			{
				n++;
				var label = "A descarregar atualização " + n + " de " + missing.Count + "...";
				// For example, 512 KiB received of 2 MiB gives 25. An unknown total (-1) shows 0.
				Action<long, long> prog = (got, total) => Ui(() => { status.Text = label; bar.Value = total > 0 ? (int)Math.Min(100, got * 100 / total) : 0; });

				// Only I/O and access errors are caught here. Any other failure reaches the outer
				// catch and stops the remaining downloads.
				if (e.Kind == "launcher")
				{
					// Enquanto corremos a partir dele não o conseguimos escrever: renomeia-se e reabre-se a nova cópia.
					try { Online.Fetch(e, self + ".new", prog); File.Move(self, self + ".old"); File.Move(self + ".new", self); RestartWith = self; }
					catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { problem = "não foi possível atualizar o lançador nesta pasta"; }
				}
				else
				{
					// A failure throws to the outer catch; files already fetched stay in place and
					// the rest are skipped.
					Online.Fetch(e, Path.Combine(Online.Dir, e.Name), prog);
				}
			}
		}
		catch (Exception ex) { problem = ex.Message; }

		// A problem is shown for 1.5 seconds, after which Main still launches whatever is
		// installed.
		if (problem != null) { Ui(() => status.Text = "Sem atualizações (" + problem + ")"); Thread.Sleep(1500); }
		else if (RestartWith == null) { Ui(() => { status.Text = "A abrir o jogo..."; bar.Value = 100; }); Thread.Sleep(400); }
		// Closing the form ends Application.Run in Main.
		Ui(Close);
	}

	public static bool LocalServerRunning()
	{
		try
		{
			using (var c = new System.Net.Sockets.TcpClient())
			{
				var r = c.BeginConnect("127.0.0.1", 8888, null, null);
				// Waits up to 400 ms for the connection and reports false on timeout or on any
				// exception.
				return r.AsyncWaitHandle.WaitOne(400) && c.Connected;
			}
		}
		catch { return false; }
	}
}
