/*
 * Defines the numeric ids of this plug-in's messages, log entries and dialogs, and offers static
 * helpers that create or send them through the model stored in krcModel. Each item is tagged with
 * "KRC", its numeric id, "KrcRobotLogic" and the enum member's name as its text key. The Send,
 * Show and WriteLog helpers create an item and add it in one call.
 */
using System.Windows.Forms;

using BelneVel.PlugIn;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.LogBook;
using BelneVel.KRCModel.Commands;

namespace BelneVel.KrcRobotLogic
{
	/// <summary>
	/// The numeric value becomes the message number and the member name is the text key.
	/// </summary>
	public enum Messages
	{
		ReInitializationInProgress = 1,

		IOReconfig = 101,
		IOReconfigFailed = 102

    }
	
	/// <summary>
	/// Members without a value count on from the previous one: LogProgramCancel is 5, LogSubStart
	/// is 8 and PowerOnFinished is 10.
	/// </summary>
	public enum LogMessages
	{
		SetVariable = 1,
		LogSubStop = 4,
		LogProgramCancel,
		LogSubCancel,
		LogProgramReset,
		LogSubStart,
	
		LogDriverReset = 9,
		PowerOnFinished,
		
		LogIOReconfig = 101,
	}
	
	public enum DialogMessages
	{
		GoBackOnPath = 1
	}
	
    internal sealed class MessageHelper
    {
		/// <summary>
		/// Set by KrcRobotLogic on connection; every helper reads it, so none can be used before
		/// that.
		/// </summary>
		internal static IKRCModel krcModel;
        
        internal static MessageData CreateInfo(Messages id, params string[] parameter)
        {
            return krcModel.Messages.CreateMessage(MessageData.MessageTypes.INFO,
                                            "KRC", (int)id,
                                            "KrcRobotLogic", id.ToString(), parameter);
        }
        
        internal static MessageData CreateState(Messages id, params string[] parameter)
        {
            return krcModel.Messages.CreateMessage(MessageData.MessageTypes.STATE,
                                            "KRC", (int)id,
                                            "KrcRobotLogic", id.ToString(), parameter);
        }
        
        internal static MessageData CreateQuitt(Messages id, params string[] parameter)
        {
            return krcModel.Messages.CreateMessage(MessageData.MessageTypes.QUITT,
                                            "KRC", (int)id,
                                            "KrcRobotLogic", id.ToString(), parameter);
        }

		/// <summary>
		/// Log ids are passed as uint and always logged with class INFO and type USER.
		/// </summary>
		internal static LogData CreateLog(LogMessages id, params string[] parameter)
        {
            return krcModel.LogBook.CreateLog(LogData.LogClasses.INFO, LogData.LogTypes.USER,
                                            "KRC", (uint)id,
                                            "KrcRobotLogic", id.ToString(), parameter);
        }
        
        internal static DialogData CreateDialog(DialogMessages id, params string[] answers)
        {
            return krcModel.Messages.CreateDialog("KRC",
                                            (int)id, "KrcRobotLogic", id.ToString(), answers);
        }
        
        internal static DialogData ShowDialog(DialogMessages id, params string[] answers)
        {
            return (DialogData)krcModel.Messages.Add(CreateDialog(id, answers));
        }
		
		internal static void SendInfo(Messages id, params string[] parameter)
		{
			krcModel.Messages.Add(CreateInfo(id,  parameter));
		}
		
		/// <summary>
		/// Returns what Add returns, which lets the caller later remove the shown state message.
		/// </summary>
		internal static MessageData SendState(Messages id, params string[] parameter)
		{
			return krcModel.Messages.Add(CreateState(id, parameter));
		}

		internal static void WriteLog(LogMessages id, params string[] parameter)
		{
			krcModel.LogBook.Add(CreateLog(id, parameter));
		}
	}
}
