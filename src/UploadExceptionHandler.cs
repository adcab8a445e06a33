using System;
using System.Reflection;
using System.IO;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Server.Database;
using Britevex.Server;

namespace Britevex.Post
{
	/// <summary>
	/// Обработчик ошибок при разборе объектов
	/// </summary>
	public class UploadExceptionHandler : IUploadExceptionHandler
	{
		public UploadExceptionHandler(int maxUploadErrors, bool logging, IPostReplyClient postReply, string vpName)
		{
			this._maxUploadErrors = maxUploadErrors;
			this._logging = logging;
			this._postReply = postReply;
			this._vpName = vpName;
		}

		/// <summary>
		/// Подключает соединение к БД, в которое бедут записываться сообщения об ошибках
		/// </summary>
		/// <param name="connection">Открытое соединение</param>
		public void AttachConnection(OracleTransConn connection)
		{
			this._connection = connection;
		}
		protected OracleTransConn Connection { get { return this._connection; } }
		public void HandleException(Exception x, ZentemexObject id, PostInfo postInfo)
		{
			// The object is recorded as failed before the error is logged and counted, so it
			// appears in SMPostInLog even when this call throws.
			this.LogObject(id, false);
			this.LogUploadException(id, postInfo, x);
			this._errorCount++;
			// A negative limit disables the stop. With a limit of 3, the fourth error throws and
			// ends the package.
			if (this._maxUploadErrors >= 0 && this._errorCount > this._maxUploadErrors)
				throw new BaseException(string.Format("Число ошибок превысило {0}. Обработка пакета «{1}» завершена.",
					this._maxUploadErrors,
					Path.GetFileName(_vpName)));
		}

		/// <summary>
		/// Записывает в БД информацию о приёме объекта
		/// </summary>
		/// <param name="id">Идентификатор объекта</param>
		/// <param name="success">true - объект принят, false - нет</param>
		public virtual void LogObject(ZentemexObject id, bool success)
		{
			// Without logging enabled or an attached connection, nothing is written.
			if (!this._logging || this.Connection == null)
				return;
			// объект тут же заносится в протокол приёма почты
			try
			{
				StringBuilder strLog = new StringBuilder();
				// The insert selects from SMPostLocations, so no row is written when the source
				// location lookup matches nothing.
				strLog.Append(@"Insert into Supermag.SMPostInLog(ObjType,ObjID,SourceDb,ImportTime,Failed,VPName) select ");
				strLog.Append(Safe.ToSqlString(id.ObjectType));
				strLog.Append(",");
				strLog.Append(Safe.ToSqlString(id.ObjectId));
				strLog.Append(",L.Title,SysDate,");
				if (success)
					strLog.Append("'0',");
				else
					strLog.Append("'1',");
				strLog.Append(Safe.ToSqlString(Path.GetFileName(this._vpName)));
				strLog.Append(@" from Supermag.SMPostLocations L where L.ID=Supermag.AdminCore.GetSMPostSourceLoc");
				OracleRunner.ExecuteNonQuery(strLog.ToString(), this.Connection);
			}
			catch (Exception x)
			{
				// A failure while writing the log is only reported, so it never replaces the
				// original upload error.
				LogException(x);
			}
		}

		/// <summary>
		/// Протоколирует ошибку приёма объекта и сообщает о ней отправителю
		/// </summary>
		/// <param name="id">Объект</param>
		/// <param name="postInfo">Почтовая информация об объекте</param>
		/// <param name="x">Возникшая ошибка</param>
		public virtual void LogUploadException(ZentemexObject id, PostInfo postInfo, Exception x)
		{
			this.LogUploadException(id, postInfo, x, this._vpName, this._postReply);
		}

		private void LogUploadException(ZentemexObject id, PostInfo postInfo, Exception x, string packName, IPostReplyClient postReply)
		{
			BaseException lx;
			// An empty object type means the error belongs to the package as a whole, not to one
			// object.
			if (id.ObjectType.Length == 0)
				lx = new BaseException(string.Format(
					"Ошибка приёма виртуального пакета «{0}»", Path.GetFileName(packName)), x);
			else
				lx = new BaseException(string.Format(
					"Ошибка приёма объекта «{0} {1}», виртуальный пакет «{2}»", id.ObjectType, id.ObjectId, Path.GetFileName(packName)), x);
			lx.Source = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
			LogException(lx);

			// The reply carries as much as is known: the package error alone, the object alone, or
			// the object with its queue and action data.
			if (postReply != null)
				if (id.ObjectType.Length == 0)
					postReply.AddError(x);
				else if (postInfo == null)
					postReply.AddError(id, x);
				else
					postReply.AddError(id, VirtualPackageData.SafeQueueId(postInfo.QueueId), (int)postInfo.Action, postInfo.ParamInt, postInfo.ParamStr, x);
		}

		protected virtual void LogException(Exception x)
		{
			ServerErrorHandler.LogException(x);
		}


		/// <summary>
		/// Количество ошибок, разрешённых в пакете до остановки обработки; -1 - без ограничений
		/// </summary>
		private int _maxUploadErrors;

		/// <summary>
		/// Логгировать ли обработку объекта в таблицу SMPostInLog
		/// </summary>
		private bool _logging;

		/// <summary>
		/// Логгирует подтверждения приёма объектов
		/// </summary>
		private IPostReplyClient _postReply;

		/// <summary>
		/// Имя обрабатываемого пакета
		/// </summary>
		private string _vpName;

		/// <summary>
		/// Текущее количество ошибок в пакете
		/// </summary>
		private int _errorCount = 0;

		/// <summary>
		/// Транзакционное соединение для записи сообщений об ошибках
		/// </summary>
		private OracleTransConn _connection = null;
	}
}
