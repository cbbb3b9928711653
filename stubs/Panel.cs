// Stand-in for the BelneVel operator panel (the host program), which cannot be had here: the
// plug-in base, the plug-in loader, a file-handler plug-in and the panel's model (commands,
// messages and dialogs, log book, user text). Every call is written as one line to standard
// output and kept in CallLog.Lines; what a call leaves behind is kept where a test can read it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.LogBook;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;
using BelneVel.Loader;
using BelneVel.PlugIn;
using BelneVel.PlugIn.FileHandler;

namespace BelneVel
{
	public static class CallLog
	{
		public static readonly List<string> Lines = new List<string>();

		public static void Write(string line)
		{
			Lines.Add(line);
			Console.WriteLine(line);
		}
	}
}

namespace BelneVel.PlugIn
{
	public enum PlugInRole { Core, FileHandler }

	public enum PlugInLoadingType { Immediate }

	[AttributeUsage(AttributeTargets.Class)]
	public class PlugInQualityAttribute : Attribute
	{
		public PlugInQualityAttribute(PlugInRole role) { Role = role; }

		public PlugInRole Role { get; private set; }
		public PlugInLoadingType LoadingType { get; set; }
		public bool CanUnLoad { get; set; }
	}

	public delegate void CommandHandler(object[] arguments);

	public class CommandItem
	{
		public readonly short Id;
		public readonly CommandHandler Handler;

		public CommandItem(short id, CommandHandler handler)
		{
			Id = id;
			Handler = handler;
		}
	}

	/// <summary>
	/// The host connects, initializes and disconnects a plug-in, and runs its commands by id.
	/// </summary>
	public abstract class PlugInService
	{
		protected IKRCModel krcModel;
		readonly Dictionary<short, CommandHandler> commandMap = new Dictionary<short, CommandHandler>();

		protected void SetCommandMap(CommandItem[] items)
		{
			foreach (CommandItem item in items)
				commandMap[item.Id] = item.Handler;
		}

		public void Connect(IKRCModel model)
		{
			krcModel = model;
			OnConnection();
		}

		public void Initialize() { OnInitialized(); }

		public void Disconnect() { OnDisconnection(); }

		public void Execute(short id, object[] arguments) { commandMap[id](arguments); }

		protected virtual void OnConnection() { }
		protected virtual void OnInitialized() { }
		protected virtual void OnDisconnection() { }
	}

	public class PlugInData
	{
		public readonly Type Type;
		public readonly PlugInRole Role;

		public PlugInData(Type type)
		{
			Type = type;
			Role = ((PlugInQualityAttribute)Attribute.GetCustomAttribute(type, typeof(PlugInQualityAttribute))).Role;
		}

		/// <summary>Null until the loader has loaded the plug-in.</summary>
		public PlugInService PlugIn { get; internal set; }
	}
}

namespace BelneVel.Loader
{
	public interface IPlugInLoader
	{
		PlugInData GetPrimaryPlugIn(PlugInRole role);
		void Load(PlugInData plugInData);
	}

	/// <summary>
	/// Knows the registered plug-in types by their role. Load creates the plug-in, connects it to
	/// the model and initializes it.
	/// </summary>
	public class PanelLoader : IPlugInLoader
	{
		readonly IKRCModel model;
		internal readonly List<PlugInData> PlugIns = new List<PlugInData>();

		public PanelLoader(IKRCModel model) { this.model = model; }

		public void Register(Type plugInType) { PlugIns.Add(new PlugInData(plugInType)); }

		public PlugInData GetPrimaryPlugIn(PlugInRole role)
		{
			return PlugIns.FirstOrDefault(plugIn => plugIn.Role == role);
		}

		public void Load(PlugInData plugInData)
		{
			CallLog.Write("Loader.Load " + plugInData.Type.Name);
			plugInData.PlugIn = (PlugInService)Activator.CreateInstance(plugInData.Type);
			plugInData.PlugIn.Connect(model);
			plugInData.PlugIn.Initialize();
		}
	}
}

namespace BelneVel.PlugIn.FileHandler
{
	public enum ModulProcs { Save, Delete }

	public class AfterMPEventArgs : EventArgs
	{
		public readonly ModulProcs ProcID;
		public readonly string[] Properties;

		public AfterMPEventArgs(ModulProcs procID, string[] properties)
		{
			ProcID = procID;
			Properties = properties;
		}
	}

	public delegate void AfterMPEventHandler(object sender, AfterMPEventArgs ea);

	public interface IFileHandler
	{
		event AfterMPEventHandler AfterMP;
	}

	/// <summary>
	/// The panel's file-handler plug-in: raises AfterMP when the host saves or deletes a file.
	/// </summary>
	[PlugInQuality(PlugInRole.FileHandler)]
	public class FileHandlerPlugIn : PlugInService, IFileHandler
	{
		public event AfterMPEventHandler AfterMP;

		public void Save(params string[] properties) { Report(ModulProcs.Save, properties); }

		public void Delete() { Report(ModulProcs.Delete, new string[0]); }

		void Report(ModulProcs procID, string[] properties)
		{
			CallLog.Write(("FileHandler." + procID + " " + string.Join(" ", properties)).TrimEnd());
			if (AfterMP != null)
				AfterMP(this, new AfterMPEventArgs(procID, properties));
		}
	}
}

namespace BelneVel.KRCModel
{
	public interface IKRCModel
	{
		CommandList Commands { get; }
		MessageList Messages { get; }
		LogList LogBook { get; }
		UserTextDB UserText { get; }
	}

	public class KRCException : Exception
	{
		public KRCException(string message, MessageData messageData) : base(message)
		{
			MessageData = messageData;
		}

		public MessageData MessageData { get; private set; }
	}

	public static class TraceSwitches
	{
		public static readonly TraceSwitch General = new TraceSwitch("General", "KRC model");
	}

	public class UserTextDB
	{
		public void RefreshConfDB() { CallLog.Write("UserText.RefreshConfDB"); }
	}

	/// <summary>
	/// The panel's model. As a service provider it serves the robot and the plug-in loader.
	/// </summary>
	public class PanelModel : IKRCModel, IServiceProvider
	{
		readonly IRobot robot;

		public PanelModel(IRobot robot)
		{
			this.robot = robot;
			Loader = new PanelLoader(this);
			Commands = new CommandList(Loader);
		}

		public PanelLoader Loader { get; private set; }
		public CommandList Commands { get; private set; }
		public MessageList Messages { get; } = new MessageList();
		public LogList LogBook { get; } = new LogList();
		public UserTextDB UserText { get; } = new UserTextDB();

		public object GetService(Type serviceType)
		{
			if (serviceType == typeof(IRobot))
				return robot;
			return serviceType == typeof(IPlugInLoader) ? Loader : null;
		}
	}
}

namespace BelneVel.KRCModel.Commands
{
	public class ModulProcEventArgs : EventArgs
	{
		public readonly string Module;
		public readonly short Id;
		public readonly bool Value;

		public ModulProcEventArgs(string module, short id, bool value)
		{
			Module = module;
			Id = id;
			Value = value;
		}
	}

	public class EnableModulProcEventArgs : ModulProcEventArgs
	{
		public EnableModulProcEventArgs(string module, short id, bool enable) : base(module, id, enable) { }
	}

	public class CheckModulProcEventArgs : ModulProcEventArgs
	{
		public CheckModulProcEventArgs(string module, short id, bool check) : base(module, id, check) { }
	}

	public class ModulProcIdentifyer
	{
		public readonly string Module;
		public readonly short Id;
		public readonly string Arguments;

		public ModulProcIdentifyer(string module, short id, string arguments)
		{
			Module = module;
			Id = id;
			Arguments = arguments;
		}
	}

	/// <summary>
	/// The panel's menu commands: enabled and checked state per command id, and Invoke, which
	/// runs a command of the loaded plug-in whose class name is the module.
	/// </summary>
	public class CommandList
	{
		readonly PanelLoader loader;
		public readonly Dictionary<short, bool> Enabled = new Dictionary<short, bool>();
		public readonly Dictionary<short, bool> Checked = new Dictionary<short, bool>();

		public CommandList(PanelLoader loader) { this.loader = loader; }

		public void EnableModulProc(object sender, EnableModulProcEventArgs ea) { Set(Enabled, "Enable", ea); }

		public void CheckModulProc(object sender, CheckModulProcEventArgs ea) { Set(Checked, "Check", ea); }

		void Set(Dictionary<short, bool> states, string what, ModulProcEventArgs ea)
		{
			CallLog.Write("Commands." + what + "ModulProc " + ea.Module + " " + ea.Id + " " + ea.Value);
			states[ea.Id] = ea.Value;
		}

		public void Invoke(ModulProcIdentifyer mp)
		{
			CallLog.Write(("Commands.Invoke " + mp.Module + " " + mp.Id + " " + mp.Arguments).TrimEnd());
			PlugInData target = loader.PlugIns.FirstOrDefault(plugIn => plugIn.PlugIn != null && plugIn.Type.Name == mp.Module);
			if (target != null)
				target.PlugIn.Execute(mp.Id, mp.Arguments.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		}
	}
}

namespace BelneVel.KRCModel.Messages
{
	public class MessageEventArgs : EventArgs { }

	public delegate void MessageEventHandler(object sender, MessageEventArgs ea);

	public class MessageData
	{
		public enum MessageTypes { INFO, STATE, QUITT }

		public readonly MessageTypes Type;
		public readonly string Module, Source, Key;
		public readonly int Number;
		public readonly string[] Parameters;
		internal MessageList List;

		public MessageData(MessageTypes type, string module, int number, string source, string key, string[] parameters)
		{
			Type = type;
			Module = module;
			Number = number;
			Source = source;
			Key = key;
			Parameters = parameters;
		}

		public void Remove()
		{
			CallLog.Write("Messages.Remove " + Key);
			if (List != null)
				List.Items.Remove(this);
		}

		public override string ToString()
		{
			return string.Join(" ", new[] { Type.ToString(), Module, Number.ToString(), Key }.Concat(Parameters));
		}
	}

	/// <summary>
	/// A message with answers, acknowledged like a quit message; Answer is the chosen index.
	/// </summary>
	public class DialogData : MessageData
	{
		public DialogData(string module, int number, string source, string key, string[] answers)
			: base(MessageTypes.QUITT, module, number, source, key, answers) { }

		public event MessageEventHandler Answered;

		public int Answer { get; private set; }

		/// <summary>The operator's answer: the dialog leaves the message list and Answered is raised.</summary>
		public void Choose(int answer)
		{
			Answer = answer;
			Remove();
			if (Answered != null)
				Answered(this, new MessageEventArgs());
		}
	}

	public class MessageList
	{
		public readonly List<MessageData> Items = new List<MessageData>();

		public MessageData CreateMessage(MessageData.MessageTypes type, string module, int number, string source, string key, string[] parameters)
		{
			return new MessageData(type, module, number, source, key, parameters);
		}

		public DialogData CreateDialog(string module, int number, string source, string key, string[] answers)
		{
			return new DialogData(module, number, source, key, answers);
		}

		public MessageData Add(MessageData message)
		{
			CallLog.Write("Messages.Add " + message);
			message.List = this;
			Items.Add(message);
			return message;
		}
	}
}

namespace BelneVel.KRCModel.LogBook
{
	public class LogData
	{
		public enum LogClasses { INFO }
		public enum LogTypes { USER }

		public readonly LogClasses Class;
		public readonly LogTypes Type;
		public readonly string Module, Source, Key;
		public readonly uint Number;
		public readonly string[] Parameters;

		public LogData(LogClasses logClass, LogTypes logType, string module, uint number, string source, string key, string[] parameters)
		{
			Class = logClass;
			Type = logType;
			Module = module;
			Number = number;
			Source = source;
			Key = key;
			Parameters = parameters;
		}

		public override string ToString()
		{
			return string.Join(" ", new[] { Key }.Concat(Parameters));
		}
	}

	public class LogList
	{
		public readonly List<LogData> Entries = new List<LogData>();

		public LogData CreateLog(LogData.LogClasses logClass, LogData.LogTypes logType, string module, uint number, string source, string key, string[] parameters)
		{
			return new LogData(logClass, logType, module, number, source, key, parameters);
		}

		public void Add(LogData entry)
		{
			CallLog.Write("LogBook.Add " + entry);
			Entries.Add(entry);
		}
	}
}
