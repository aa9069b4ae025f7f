// Stand-in for the game's patch server, which can't be had here. It serves under PREFIX:
// manifest.txt, built at each request from the files in FOLDER/file, FOLDER/devfile and
// FOLDER/launcher (one line "KIND NAME SHA256 SIZE" per file); manifest.sig, the base64 RSA
// SHA-256 PKCS#1 signature of those exact bytes made with KEYFILE; and each listed file.
// Uso: PatchServer.exe FOLDER PREFIX [KEYFILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class PatchServer
{
	static void Main(string[] args)
	{
		string key = args.Length > 2 ? args[2] : Path.Combine("stubs", "chave_privada.xml");
		Start(args[0], args[1], key);
		Console.WriteLine("a servir " + args[0] + " em " + args[1]);
		Thread.Sleep(Timeout.Infinite);
	}

	public static HttpListener Start(string folder, string prefix, string keyFile)
	{
		var listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		new Thread(() =>
		{
			while (listener.IsListening)
				try { Serve(listener.GetContext(), folder, keyFile); } catch { }
		}) { IsBackground = true }.Start();
		return listener;
	}

	static void Serve(HttpListenerContext c, string folder, string keyFile)
	{
		var files = new Dictionary<string, string>();
		var manifest = new StringBuilder();
		foreach (string kind in new[] { "file", "devfile", "launcher" })
		{
			string dir = Path.Combine(folder, kind);
			if (!Directory.Exists(dir)) continue;
			foreach (string path in Directory.GetFiles(dir))
			{
				byte[] data = File.ReadAllBytes(path);
				string name = Path.GetFileName(path);
				string sha;
				using (var s = SHA256.Create())
					sha = BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
				manifest.Append(kind + " " + name + " " + sha + " " + data.Length + "\n");
				files[name] = path;
			}
		}
		byte[] list = Encoding.UTF8.GetBytes(manifest.ToString());
		string asked = Uri.UnescapeDataString(Path.GetFileName(c.Request.Url.AbsolutePath));
		byte[] body = null;
		if (asked == "manifest.txt") body = list;
		else if (asked == "manifest.sig")
			using (var rsa = RSA.Create())
			{
				rsa.FromXmlString(File.ReadAllText(keyFile));
				byte[] sig = rsa.SignData(list, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				body = Encoding.ASCII.GetBytes(Convert.ToBase64String(sig));
			}
		else if (files.ContainsKey(asked)) body = File.ReadAllBytes(files[asked]);
		if (body == null) c.Response.StatusCode = 404;
		else
		{
			c.Response.ContentLength64 = body.Length;
			c.Response.OutputStream.Write(body, 0, body.Length);
		}
		c.Response.Close();
	}
}
