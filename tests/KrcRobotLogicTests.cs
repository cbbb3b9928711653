using System;
using System.Linq;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRCModel.Robot.PowerManagement;
using BelneVel.PlugIn;
using BelneVel.PlugIn.FileHandler;
using Xunit;

namespace BelneVel.KrcRobotLogic.Tests
{
	/// <summary>
	/// The host's part as the panel plays it: the stand-in loader loads KrcRobotLogic, commands run
	/// through Commands.Invoke, and the controller's changes are made on the robot stand-in. A test
	/// compares the lines that a step writes after its own first line, joined with "|".
	/// </summary>
	public class KrcRobotLogicTests
	{
		/// <summary>
		/// A successful I/O reconfiguration: a STATE message is shown while it runs, the run is
		/// logged, and the message is then removed.
		/// </summary>
		const string ReconfigIOLines = "Messages.Add STATE KRC 101 IOReconfig|IOControl.ReconfigIO|LogBook.Add LogIOReconfig|Messages.Remove IOReconfig";
		/// <summary>
		/// Command 3000 goes to module INLINEFORM, which is not a registered plug-in, so Invoke
		/// writes only its own line and runs nothing.
		/// </summary>
		const string ReinitLines = ReconfigIOLines + "|UserText.RefreshConfDB|Commands.Invoke INLINEFORM 3000";

		RobotController robot = new RobotController();
		PanelModel model;
		PlugInData plugIn;

		public KrcRobotLogicTests() { Start(); }

		void Start()
		{
			model = new PanelModel(robot);
			model.Loader.Register(typeof(KrcRobotLogic));
			model.Loader.Register(typeof(FileHandlerPlugIn));
			plugIn = model.Loader.GetPrimaryPlugIn(PlugInRole.Core);
			model.Loader.Load(plugIn);
		}

		FileHandlerPlugIn FileHandler
		{
			get { return (FileHandlerPlugIn)model.Loader.GetPrimaryPlugIn(PlugInRole.FileHandler).PlugIn; }
		}

		/// <summary>
		/// Clears first so that lines from setup or earlier steps are not counted. Run(65), for
		/// example, writes "Commands.Invoke KrcRobotLogic 65" and then "IOControl.SnapShot", and
		/// only the second line is returned.
		/// </summary>
		static string Written(Action step)
		{
			CallLog.Lines.Clear();
			step();
			return string.Join("|", CallLog.Lines.Skip(1));
		}

		/// <summary>
		/// Empty arguments leave the Invoke line with a trailing space, which Invoke trims, and
		/// they split into an empty argument array.
		/// </summary>
		string Run(short id, string arguments = "")
		{
			return Written(() => model.Commands.Invoke(new ModulProcIdentifyer("KrcRobotLogic", id, arguments)));
		}

		[Fact]
		public void HostLoadsThePlugInWhichFollowsTheControllerUntilDisconnected()
		{
			// Serial logging and a cold start are set before the plug-in loads, so checkmarks 66
			// and 31 show that it reads the controller's state when it is loaded.
			robot = new RobotController();
			robot.IO.SerialLoggingState = true;
			robot.PowerManagement.StartType = PowerStartTypes.Cold;
			Start();
			Assert.True(model.Commands.Checked[66]);
			Assert.True(model.Commands.Checked[31]);
			Assert.NotNull(FileHandler);
			Assert.Equal(ReinitLines, Written(() => FileHandler.Save()));

			// After Disconnect, the mode change sets no enable state and $MOT_STOP opens no
			// dialog, so the plug-in no longer reacts to either.
			plugIn.PlugIn.Disconnect();
			robot.SetMode(OperationModes.T1);
			robot.KRLVariables.Set("$MOT_STOP", "TRUE");
			Assert.False(model.Commands.Enabled.ContainsKey(37));
			Assert.Empty(model.Messages.Items);
		}

		[Theory]
		[InlineData(ProStates.Running, 1, "", "Submit.Stop|LogBook.Add LogSubStop")]
		[InlineData(ProStates.Aborted, 2, "", "Interpreters.Run /R1/SPS \"\" True|LogBook.Add LogSubStart")]
		[InlineData(ProStates.Pause, 2, "", "Submit.Start|LogBook.Add LogSubStart")]
		[InlineData(ProStates.Running, 2, "", "")]
		[InlineData(ProStates.Running, 3, "", "Submit.Cancel|LogBook.Add LogSubCancel")]
		[InlineData(ProStates.Pause, 3, "", "Submit.Stop")]
		[InlineData(ProStates.Off, 3, "", "")]
		[InlineData(ProStates.Off, 4, "", "Robot.Reset|LogBook.Add LogProgramReset")]
		[InlineData(ProStates.Off, 5, "", "Robot.Cancel|LogBook.Add LogProgramCancel")]
		[InlineData(ProStates.Off, 40, "shutdown", "PowerManagement.ShutDown False")]
		[InlineData(ProStates.Off, 40, "reboot", "PowerManagement.ShutDown True")]
		[InlineData(ProStates.Off, 40, "later", "PowerManagement.ShutDown True")]
		[InlineData(ProStates.Off, 40, "shutdown now", "PowerManagement.ShutDown True")]
		[InlineData(ProStates.Off, 65, "", "IOControl.SnapShot")]
		[InlineData(ProStates.Off, 67, "", "IOControl.SerialReset")]
		[InlineData(ProStates.Off, 165, "$OV_PRO 50", "KRLVariables $OV_PRO = 50|LogBook.Add SetVariable $OV_PRO 100 50")]
		[InlineData(ProStates.Off, 165, "$OV_PRO", "")]
		public void CommandCallsTheControllerAndLogs(ProStates submitState, short id, string arguments, string expected)
		{
			// $PRO_I_O[] names the program that command 2 runs when Submit is Aborted, and 100 is
			// the old $OV_PRO value that command 165 logs. In the rows for command 40, only the
			// single argument shutdown gives ShutDown False.
			robot.KRLVariables.Set("$PRO_I_O[]", "(/R1/SPS)");
			robot.KRLVariables.Set("$OV_PRO", "100");
			robot.Interpreters[InterpreterTypes.Submit].SetState(submitState);
			Assert.Equal(expected, Run(id, arguments));
		}

		[Theory]
		[InlineData(31, "PowerManagement.StartType Cold|Commands.CheckModulProc KrcRobotLogic 31 True", "PowerManagement.StartType Warm|Commands.CheckModulProc KrcRobotLogic 31 False")]
		[InlineData(37, "PowerManagement.PowerOffDelayTime 0|Commands.CheckModulProc KrcRobotLogic 37 True", "PowerManagement.PowerOffDelayTime 30|Commands.CheckModulProc KrcRobotLogic 37 False")]
		[InlineData(66, "IOControl.SerialLoggingState True|Commands.CheckModulProc KrcRobotLogic 66 True", "IOControl.SerialLoggingState False|Commands.CheckModulProc KrcRobotLogic 66 False")]
		public void ToggleAndItsCheckmark(short id, string first, string second)
		{
			Assert.Equal(first, Run(id));
			Assert.Equal(second, Run(id));
		}

		[Theory]
		[InlineData(68, false, ReconfigIOLines, "")]
		[InlineData(68, true, "Messages.Add STATE KRC 101 IOReconfig|IOControl.ReconfigIO|Messages.Add QUITT KRC 102 IOReconfigFailed ReconfigIO failed|Messages.Remove IOReconfig", "QUITT KRC 102 IOReconfigFailed ReconfigIO failed")]
		[InlineData(69, false, "IOControl.ReconfigMotionDriver", "")]
		[InlineData(69, true, "IOControl.ReconfigMotionDriver|Messages.Add QUITT KRC 1 ReconfigMotionDriverFailed", "QUITT KRC 1 ReconfigMotionDriverFailed")]
		public void ReconfigurationReportsAFailure(short id, bool fail, string expected, string messagesLeft)
		{
			// A failed 68 still removes its STATE message and adds a QUITT message carrying the
			// exception text. A failed 69 adds the exception's own message. Both failure messages
			// stay open.
			robot.IO.Fail = fail;
			Assert.Equal(expected, Run(id));
			Assert.Equal(messagesLeft, string.Join("|", model.Messages.Items));
		}

		[Fact]
		public void ReinitAllOnCommandButNotOnSaveWithoutChangesOrDelete()
		{
			// Command 100 and a save without properties reinitialize in the same way. A save
			// marked NoChangesOccurred and a delete write nothing.
			Assert.Equal(ReinitLines, Run(100));
			Assert.Equal("", Written(() => FileHandler.Save("NoChangesOccurred")));
			Assert.Equal("", Written(FileHandler.Delete));
		}

		/// <summary>Enabled flags, in this order: 1 Stop, 2 Run, 3 Cancel, 4 Reset, 5 Cancel, 37 power save, 68 I/O reconfiguration.</summary>
		[Theory]
		[InlineData(OperationModes.T1, ProStates.Pause, ProStates.Aborted, "0110011")]
		[InlineData(OperationModes.T1, ProStates.Running, ProStates.Running, "1011110")]
		[InlineData(OperationModes.T2, ProStates.Aborted, ProStates.Off, "0100010")]
		[InlineData(OperationModes.T1, ProStates.Off, ProStates.Aborted, "0000011")]
		[InlineData(OperationModes.AUT, ProStates.Pause, ProStates.Aborted, "0000000")]
		[InlineData(OperationModes.AUT, ProStates.Running, ProStates.Running, "0001100")]
		[InlineData(OperationModes.EXT, ProStates.Running, ProStates.Running, "0000000")]
		public void MenuStateFollowsModeAndPrograms(OperationModes mode, ProStates submitState, ProStates robotState, string expected)
		{
			// The mode is set first, then both interpreter states. All seven ids must have been
			// set by then, or Enabled[id] throws. T1 with both interpreters Running gives 1011110,
			// meaning everything is enabled except Run and I/O reconfiguration.
			robot.SetMode(mode);
			robot.Interpreters[InterpreterTypes.Submit].SetState(submitState);
			robot.Interpreters[InterpreterTypes.Robot].SetState(robotState);
			short[] ids = { 1, 2, 3, 4, 5, 37, 68 };
			Assert.Equal(expected, string.Concat(ids.Select(id => model.Commands.Enabled[id] ? "1" : "0")));
		}

		[Fact]
		public void MotionStopDialogUntilAnswerSixOrTheStopClears()
		{
			robot.KRLVariables.Set("$MOT_STOP", "TRUE");
			// A repeated TRUE opens no second dialog, as Assert.Single below shows.
			robot.KRLVariables.Set("$MOT_STOP", "TRUE");
			DialogData dialog = (DialogData)Assert.Single(model.Messages.Items);
			Assert.Equal("GoBackOnPath", dialog.Key);
			// Answer 0 closes the dialog but leaves $MOT_STOP TRUE. Answer 6 below makes the
			// plug-in set it to FALSE.
			dialog.Choose(0);
			Assert.Empty(model.Messages.Items);
			Assert.True(robot.KRLVariables["$MOT_STOP"].ConvertToBoolean(false));

			robot.KRLVariables.Set("$MOT_STOP", "TRUE");
			((DialogData)Assert.Single(model.Messages.Items)).Choose(6);
			Assert.Empty(model.Messages.Items);
			Assert.False(robot.KRLVariables["$MOT_STOP"].ConvertToBoolean(true));

			robot.KRLVariables.Set("$MOT_STOP", "TRUE");
			// When the stop clears, an open dialog is removed without an answer.
			robot.KRLVariables.Set("$MOT_STOP", "FALSE");
			Assert.Empty(model.Messages.Items);
		}
	}
}
