// Stand-in for the BelneVel robot controller (the device), which cannot be had here: operating
// mode, the submit and robot interpreters, I/O control, power management and KRL variables.
// Every call is written as one line (CallLog); SetMode, SetState, KRLVariables.Set and
// IOUnit.Fail are the device's own side, used by the host and the tests.
using System;
using System.Collections.Generic;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRCModel.Robot.IOControl;
using BelneVel.KRCModel.Robot.PowerManagement;
using BelneVel.KRCModel.Robot.Variables;

namespace BelneVel.KRCModel.Robot
{
	/// <summary>Undefined: no mode reported yet.</summary>
	public enum OperationModes { Undefined, T1, T2, AUT, EXT }

	public class ModeOperationChangedEventArgs : EventArgs
	{
		public readonly OperationModes NewModeOp;

		public ModeOperationChangedEventArgs(OperationModes newModeOp) { NewModeOp = newModeOp; }
	}

	public delegate void ModeOperationChangedEventHandler(object sender, ModeOperationChangedEventArgs e);

	public interface IRobot
	{
		event ModeOperationChangedEventHandler ModeOperationChanged;
		InterpreterList Interpreters { get; }
		IIOControl IOControl { get; }
		IPowerManagement PowerManagement { get; }
		VariableTable KRLVariables { get; }
	}

	public class RobotController : IRobot
	{
		public event ModeOperationChangedEventHandler ModeOperationChanged;

		public readonly IOUnit IO = new IOUnit();
		public OperationModes Mode { get; private set; }
		public InterpreterList Interpreters { get; } = new InterpreterList();
		public IIOControl IOControl { get { return IO; } }
		public IPowerManagement PowerManagement { get; } = new PowerUnit();
		public VariableTable KRLVariables { get; } = new VariableTable();

		public void SetMode(OperationModes mode)
		{
			CallLog.Write("Robot.Mode " + mode);
			Mode = mode;
			ModeOperationChanged?.Invoke(this, new ModeOperationChangedEventArgs(mode));
		}
	}
}

namespace BelneVel.KRCModel.Robot.Interpreter
{
	public enum InterpreterTypes { Submit, Robot }

	public enum ProStates { Off, Running, Pause, Aborted, Resetting, Cancelling }

	public class ProgramStateChangedEventArgs : EventArgs
	{
		public readonly ProStates NewProState;

		public ProgramStateChangedEventArgs(ProStates newProState) { NewProState = newProState; }
	}

	public delegate void ProgramStateChangedEventHandler(object sender, ProgramStateChangedEventArgs e);

	public interface IInterpreter
	{
		ProStates ProgramState { get; }
		event ProgramStateChangedEventHandler ProgramStateChanged;
		void Start();
		void Stop();
		void Cancel();
		void Reset();
	}

	/// <summary>Keeps its program state; its calls are written, not acted out.</summary>
	public class ProgramInterpreter : IInterpreter
	{
		readonly InterpreterTypes type;

		public ProgramInterpreter(InterpreterTypes type) { this.type = type; }

		public ProStates ProgramState { get; private set; }
		public event ProgramStateChangedEventHandler ProgramStateChanged;

		public void SetState(ProStates state)
		{
			CallLog.Write(type + ".State " + state);
			ProgramState = state;
			ProgramStateChanged?.Invoke(this, new ProgramStateChangedEventArgs(state));
		}

		public void Start() { CallLog.Write(type + ".Start"); }
		public void Stop() { CallLog.Write(type + ".Stop"); }
		public void Cancel() { CallLog.Write(type + ".Cancel"); }
		public void Reset() { CallLog.Write(type + ".Reset"); }
	}

	public class InterpreterList
	{
		readonly Dictionary<InterpreterTypes, ProgramInterpreter> interpreters = new Dictionary<InterpreterTypes, ProgramInterpreter>
		{
			{ InterpreterTypes.Submit, new ProgramInterpreter(InterpreterTypes.Submit) },
			{ InterpreterTypes.Robot, new ProgramInterpreter(InterpreterTypes.Robot) },
		};

		public ProgramInterpreter this[InterpreterTypes type] { get { return interpreters[type]; } }

		public void Run(string program, string arguments, bool start)
		{
			CallLog.Write("Interpreters.Run " + program + " \"" + arguments + "\" " + start);
		}
	}
}

namespace BelneVel.KRCModel.Robot.IOControl
{
	public interface IIOControl
	{
		bool SerialLoggingState { get; set; }
		event EventHandler SerialLoggingStateChanged;
		void SnapShot();
		void SerialReset();
		void ReconfigMotionDriver();
		void ReconfigIO();
	}

	public class IOUnit : IIOControl
	{
		bool serialLoggingState;

		/// <summary>While set, ReconfigIO and ReconfigMotionDriver fail with a KRCException.</summary>
		public bool Fail;

		public event EventHandler SerialLoggingStateChanged;

		public bool SerialLoggingState
		{
			get { return serialLoggingState; }
			set
			{
				CallLog.Write("IOControl.SerialLoggingState " + value);
				serialLoggingState = value;
				SerialLoggingStateChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public void SnapShot() { CallLog.Write("IOControl.SnapShot"); }
		public void SerialReset() { CallLog.Write("IOControl.SerialReset"); }
		public void ReconfigMotionDriver() { Reconfig("ReconfigMotionDriver"); }
		public void ReconfigIO() { Reconfig("ReconfigIO"); }

		void Reconfig(string call)
		{
			CallLog.Write("IOControl." + call);
			if (Fail)
				throw new KRCException(call + " failed", new MessageData(MessageData.MessageTypes.QUITT,
					"KRC", 1, "IOControl", call + "Failed", new string[0]));
		}
	}
}

namespace BelneVel.KRCModel.Robot.PowerManagement
{
	public enum PowerStartTypes { Cold, Warm }

	public interface IPowerManagement
	{
		PowerStartTypes StartType { get; set; }
		PowerStartTypes DefaultStartType { get; }
		event EventHandler StartTypeChanged;
		int PowerOffDelayTime { get; set; }
		int DefaultPowerOffDelayTime { get; }
		void ShutDown(bool reboot);
	}

	/// <summary>Defaults: a warm start and a power-off delay of 30.</summary>
	public class PowerUnit : IPowerManagement
	{
		PowerStartTypes startType = PowerStartTypes.Warm;
		int powerOffDelayTime = 30;

		public event EventHandler StartTypeChanged;

		public PowerStartTypes DefaultStartType { get { return PowerStartTypes.Warm; } }
		public int DefaultPowerOffDelayTime { get { return 30; } }

		public PowerStartTypes StartType
		{
			get { return startType; }
			set
			{
				CallLog.Write("PowerManagement.StartType " + value);
				startType = value;
				StartTypeChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public int PowerOffDelayTime
		{
			get { return powerOffDelayTime; }
			set
			{
				CallLog.Write("PowerManagement.PowerOffDelayTime " + value);
				powerOffDelayTime = value;
			}
		}

		public void ShutDown(bool reboot) { CallLog.Write("PowerManagement.ShutDown " + reboot); }
	}
}

namespace BelneVel.KRCModel.Robot.Variables
{
	/// <summary>
	/// KRL variables by name, case-insensitive as in KRL; a name not yet known starts with an
	/// empty value. Each lookup gives a new VariableInfo, told of changes until it is disposed.
	/// </summary>
	public class VariableTable
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		readonly List<VariableInfo> infos = new List<VariableInfo>();

		public VariableInfo this[string name]
		{
			get
			{
				VariableInfo info = new VariableInfo(this, name);
				infos.Add(info);
				return info;
			}
		}

		internal object Get(string name)
		{
			object value;
			return values.TryGetValue(name, out value) ? value : "";
		}

		public void Set(string name, object value)
		{
			CallLog.Write("KRLVariables " + name + " = " + value);
			values[name] = value;
			foreach (VariableInfo info in infos.ToArray())
				if (string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase))
					info.OnChanged();
		}

		internal void Release(VariableInfo info) { infos.Remove(info); }
	}

	public class VariableInfo : IDisposable
	{
		readonly VariableTable table;
		internal readonly string Name;

		internal VariableInfo(VariableTable table, string name)
		{
			this.table = table;
			Name = name;
		}

		public event EventHandler Changed;

		public object RawValue
		{
			get { return table.Get(Name); }
			set { table.Set(Name, value); }
		}

		public string ConvertToString(bool raw) { return Convert.ToString(RawValue); }

		public bool ConvertToBoolean(bool defaultValue)
		{
			bool value;
			return bool.TryParse(Convert.ToString(RawValue), out value) ? value : defaultValue;
		}

		internal void OnChanged() { Changed?.Invoke(this, EventArgs.Empty); }

		public void Dispose() { table.Release(this); }
	}
}
