// Does the operator panel's part, so that every command of KrcRobotLogic can be run from typed
// lines. What the plug-in does is what the stand-ins in stubs/ write.
using System;
using System.Linq;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.PlugIn;
using BelneVel.PlugIn.FileHandler;

namespace BelneVel.KrcRobotLogic.Example
{
	static class Program
	{
		const string Usage = @"Lines:
  mp ID [ARG...]             run command ID of KrcRobotLogic (mp 2, mp 40 shutdown, mp 165 $OV_PRO 50)
  mode T1|T2|AUT|EXT         the controller reports a new operating mode
  state Submit|Robot STATE   that interpreter reports Off, Running, Pause, Aborted, Resetting or Cancelling
  var NAME VALUE             the controller changes a KRL variable (var $MOT_STOP TRUE)
  answer N                   the operator answers the open dialog with answer N
  save [PROPERTY...]|delete  the file handler reports a save (save NoChangesOccurred) or a delete
  fail on|off                the controller fails, or no longer fails, I/O and motion-driver reconfiguration
  quit                       disconnect the plug-in and end";

		static void Main()
		{
			RobotController robot = new RobotController();
			PanelModel model = new PanelModel(robot);
			model.Loader.Register(typeof(KrcRobotLogic));
			model.Loader.Register(typeof(FileHandlerPlugIn));
			PlugInData core = model.Loader.GetPrimaryPlugIn(PlugInRole.Core);
			// Only the core plug-in is loaded here. The file handler's PlugIn stays null unless
			// loading the core loaded it too, as the tests assert, so this call must come before
			// the cast below.
			model.Loader.Load(core);
			FileHandlerPlugIn fileHandler = (FileHandlerPlugIn)model.Loader.GetPrimaryPlugIn(PlugInRole.FileHandler).PlugIn;

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
				// A null separator splits on any whitespace, and RemoveEmptyEntries drops the
				// gaps, so "  mp   2 " gives [mp, 2] and a blank line gives no words.
				string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				try {
					if (!Perform(words, robot, model, fileHandler))
						Console.WriteLine(Usage);
				} catch (Exception ex) {
					// A failing command is printed and the loop goes on. Examples are a
					// KRCException from a reconfiguration, or a missing dictionary key for an id
					// the plug-in never mapped.
					Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
				}
			}
			core.PlugIn.Disconnect();
		}

		/// <summary>
		/// False means the line was not understood, and Main then prints the usage. An understood
		/// line returns true even when it has no effect, such as an answer with no dialog open.
		/// </summary>
		static bool Perform(string[] words, RobotController robot, PanelModel model, FileHandlerPlugIn fileHandler)
		{
			short id;
			int answer;
			OperationModes mode;
			InterpreterTypes type;
			ProStates state;
			switch (words.Length == 0 ? "" : words[0]) {
				case "mp":
					if (words.Length < 2 || !short.TryParse(words[1], out id))
						return false;
					// The remaining words are joined again with single spaces, and Invoke splits
					// them again, so "mp 165 $OV_PRO 50" gives command 165 the arguments $OV_PRO
					// and 50.
					model.Commands.Invoke(new ModulProcIdentifyer("KrcRobotLogic", id, string.Join(" ", words.Skip(2))));
					return true;
				case "mode":
					if (words.Length != 2 || !Parse(words[1], out mode))
						return false;
					robot.SetMode(mode);
					return true;
				case "state":
					if (words.Length != 3 || !Parse(words[1], out type) || !Parse(words[2], out state))
						return false;
					robot.Interpreters[type].SetState(state);
					return true;
				case "var":
					if (words.Length != 3)
						return false;
					robot.KRLVariables.Set(words[1], words[2]);
					return true;
				case "answer":
					if (words.Length != 2 || !int.TryParse(words[1], out answer))
						return false;
					// Messages are appended as they are opened, so the last dialog still listed is
					// the newest. Choose removes it, so the next answer goes to the next older
					// dialog.
					DialogData dialog = model.Messages.Items.OfType<DialogData>().LastOrDefault();
					if (dialog == null)
						Console.WriteLine("No dialog is open.");
					else
						dialog.Choose(answer);
					return true;
				case "save":
					fileHandler.Save(words.Skip(1).ToArray());
					return true;
				case "delete":
					fileHandler.Delete();
					return true;
				case "fail":
					if (words.Length != 2 || (words[1] != "on" && words[1] != "off"))
						return false;
					robot.IO.Fail = words[1] == "on";
					return true;
			}
			return false;
		}

		/// <summary>
		/// Enum.TryParse also accepts numbers, so IsDefined on the text keeps only exact member
		/// names: "1" parses but is rejected, while "T1" passes both checks.
		/// </summary>
		static bool Parse<T>(string name, out T value) where T : struct
		{
			return Enum.TryParse(name, out value) && Enum.IsDefined(typeof(T), name);
		}
	}
}
