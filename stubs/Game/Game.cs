// Stand-in for the Flash projector RotMG_Solderen_Game.exe, which can't be had here: it plays
// nothing. It only shows, in one window, the swf path that the launcher gave it, until closed.
using System;
using System.Drawing;
using System.Windows.Forms;

static class Game
{
	[STAThread]
	static void Main(string[] args)
	{
		var form = new Form { Text = "Flash Player", ClientSize = new Size(640, 200) };
		form.Controls.Add(new Label
		{
			Dock = DockStyle.Fill,
			TextAlign = ContentAlignment.MiddleCenter,
			Text = args.Length > 0 ? args[0] : "(sem swf)"
		});
		Application.Run(form);
	}
}
