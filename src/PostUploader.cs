using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;

using Oracle.ManagedDataAccess.Client;

using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Server.Database;
using Britevex.Server;

namespace Britevex.Post
{
    /// <summary>
    /// Загрузчик виртуальных пакетов почты в базу
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid("E9C77ACC-0720-4b9d-9202-C6ADCAF5467F")]
    public class PostUploader: PostLoaderBase, ISmPostUploader
    {
        /// <summary>
        /// Вспомогательный класс для перевычисления процентов
        /// </summary>
        private class Progress
        {
            private ShowProgress progress;
            private int itemCount;
            private int minPercent;
            private int maxPercent;
            private int lastPercent;

            internal Progress(ShowProgress progress)
            {
                this.progress = progress;
            }

            /// <summary>
            /// Вызвать при смене этапа — задает количество объектов и верхнюю границу процентов этапа
            /// </summary>
            /// <param name="itemCount"></param>
            /// <param name="maxPercent"></param>
            internal void SetLimit(int itemCount, int maxPercent)
            {
                this.itemCount = itemCount;
                // Each new stage starts where the previous one ended, so stages have to be set in
                // increasing order.
                this.minPercent = this.maxPercent;
                this.maxPercent = maxPercent;
            }

            /// <summary>
            /// Вызывать внутри итерации по количеству объектов, сообщает о продвижении прогрессбара,
            /// расчитывает реальный процент, исходя из границ, переданных в SetLimit;
            /// если реальный процент меньше lastPercent, сдвига не происходит,
            /// это исключает перевычисление процентов в прогрессбаре для каждого объекта
            /// </summary>
            /// <param name="itemNo"></param>
            internal void SetPercent(int itemNo)
            {
                if (progress == null)
                    return;
                try
                {
                    // The item position is mapped linearly into the range between the previous
                    // limit and the current one. For example, item 3 of 10 in the range 5..15
                    // gives 3*10/10+5 = 8. A zero itemCount throws, and the catch below swallows
                    // it.
                    int percent = Math.Max(Math.Min((itemNo * (maxPercent - minPercent) / itemCount) + minPercent, maxPercent),
                        minPercent);
                    // Updates are reported only when the percentage grows, so the bar never moves
                    // back and repeated values are not sent.
                    if (percent > lastPercent)
                    {
                        lastPercent = percent;
                        progress(null, percent);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Идентификатор источника данных, был загружен перед обработкой пакета и сохранен
        /// для записи в дополнительные таблицы
        /// </summary>
        private int SourceDBId = 0;

        /// <summary>
        /// Конструктор
        /// </summary>
        public PostUploader()
        { 
        }

        /// <summary>
        /// Регистратор класса
        /// </summary>
        /// <param name="t"></param>
        [ComRegisterFunction]
        private static void Register(Type t)
        {
            // The registration hook is called for every type in the assembly; only this class gets
            // registered.
            if (t != typeof(PostUploader))
                return;
            ComRegister.RegisterSingleVersion(t);
        }

        /// <summary>
        /// Подключиться к базе и задать источник загрузки
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="processHandle"></param>
        /// <param name="sourceSMPostLocation"></param>
        public IOracleDatabase Initialize(string databaseName, string userName, string password, int processHandle, int sourceSMPostLocation, ISmPostSessionParams sessionParameters)
        {
            InitializeBase(databaseName, userName, password, processHandle, sessionParameters);

            try
            {
                // The session-wide source location has to be set on the server before loading.
                // Close clears it again.
                SetSMPostSourceLocation(sourceSMPostLocation);
                SourceDBId = sourceSMPostLocation;
                return Database;
            }
            catch (Exception ex)
            {
                ServerErrorHandler.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Инициализация с существующим соединением
        /// </summary>
        /// <param name="connection">ссылка на соединение</param>
        /// <param name="sourceSMPostLocation">Источник данных пакета</param>
        /// <param name="sessionParameters">Параметры сеанса обработки</param>
        public void Initialize(IOracleDatabase connection, int sourceSMPostLocation, ISmPostSessionParams sessionParameters)
        {
            InitializeBase(connection, sessionParameters);
            try
            {
                SetSMPostSourceLocation(sourceSMPostLocation);
                SourceDBId = sourceSMPostLocation;
            }
            catch (Exception ex)
            {
                ServerErrorHandler.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Закрыть и освободить соединение и все ресурсы
        /// </summary>
        public override void Close()
        {
            try
            {
                // The source location is cleared only when a connection exists, and base.Close
                // always runs even if clearing fails.
                if (Connection != null)
                    ClearSMPostSourceLocation();
            }
            finally
            {
                base.Close();
            }
        }

        /// <summary>
        /// Выполнить загрузку виртуального пакета
        /// </summary>
        /// <param name="fullName"></param>
        /// <param name="postReply"></param>
        /// <param name="progress"></param>
        /// <param name="postReplySuccess">Добавлять ответ об успешной загрузке в ответ для почты,
        /// вместо ответа об ошибке</param>
        /// <param name="xHandler">Обработчик ошибок, при вызове с 4-мя параметрами — null</param>
        [CLSCompliant(false)]
        public void UploadVirtualPackage(string fullName, IPostReplyClient postReply, ShowProgress progress, bool postReplySuccess = false, IUploadExceptionHandler xHandler = null)
        {
            Progress p = new Progress(progress);
            try
            {
                if (Connection == null)
                    throw new InvalidOperationException("Не вызван PostUploader.Initialize");

                // The default handler is built from the session limits when the caller passes
                // none.
                if (xHandler == null)
                    xHandler = new UploadExceptionHandler(SessionParameters.GetInt(PostSessionParameter.MaxPostExceptions),
                        SessionParameters.GetBool(PostSessionParameter.OneTransactionPerActionGroup),
                        postReply, fullName);
                xHandler.AttachConnection(Connection);
                try
                {
                    using (IVirtualPackageReader reader = new VirtualPackageData())
                    {
                        reader.Open(fullName, SourceDBId, true);
                        if (postReply != null)
                            postReply.SetHeader(reader.HeaderData.PackageVersion, reader.HeaderData.VirtualPackageId,
                                reader.HeaderData.DbaseGuid, Factory.DbaseVersion.ToString(),
                                !postReplySuccess);

                        UploadObjects(reader, postReply, p, postReplySuccess, xHandler);
                    }

                    // Forcing 100% happens only after a load without exceptions.
                    p.SetLimit(100, 100);
                    p.SetPercent(100);
                }
                catch (Exception x)
                {
                    // Package-level failures go to the handler under an empty object id and are
                    // not rethrown. Only failures from outside this block reach the outer catch.
                    xHandler.LogUploadException(default(ZentemexObject), null, x);
                }
            }
            catch (Exception ex)
            {
                ServerErrorHandler.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Выполнить загрузку виртуального пакета из открытого объекта чтения
        /// </summary>
        /// <param name="reader">Ссылка на объект чтения виртуального пакета</param>
        /// <param name="postReply">Клиент для ответа в почту</param>
        /// <param name="progress">Делегат обратного вызова для прогрессбара сообщений</param>
        /// <param name="postReplySuccess">Добавлять ответ об успешной загрузке в ответ для почты,
        /// вместо ответа об ошибке</param>
        /// <param name="xHandler">Обработчик ошибок</param>
        public void UploadVirtualPackage(IVirtualPackageReader reader, IPostReplyClient postReply, ShowProgress progress, bool postReplySuccess, IUploadExceptionHandler xHandler)
        {
            // Unlike the overload that takes a file name, this one requires an explicit handler
            // and a reader that is already open.
            if (reader == null)
                throw new ArgumentNullException("reader");
            if (xHandler == null)
                throw new ArgumentNullException("xHandler");
            Progress p = new Progress(progress);
            try
            {
                if (Connection == null)
                    throw new InvalidOperationException("Не вызван PostUploader.Initialize");

                xHandler.AttachConnection(Connection);
                try
                {
                    if (postReply != null)
                        postReply.SetHeader(reader.HeaderData.PackageVersion, reader.HeaderData.VirtualPackageId,
                            reader.HeaderData.DbaseGuid, Factory.DbaseVersion.ToString(),
                            !postReplySuccess);

                    UploadObjects(reader, postReply, p, postReplySuccess, xHandler);

                    p.SetLimit(100, 100);
                    p.SetPercent(100);
                }
                catch (Exception x)
                {
                    xHandler.LogUploadException(default(ZentemexObject), null, x);
                }
            }
            catch (Exception ex)
            {
                ServerErrorHandler.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Проставить в глобальный параметр местоположение загрузки встраиваемой процедурой
        /// </summary>
        /// <param name="sourceSMPostLocation">Идентификатор местоположения загрузки</param>
        private void SetSMPostSourceLocation(int sourceSMPostLocation)
        {
            using (OracleSafeCommand comm = new OracleSafeCommand("Zentemex.AdminCore.SetSourceSMPostLocation",
               Connection))
            {
                comm.CommandType = CommandType.StoredProcedure;
                comm.Parameters.Add("locID", OracleDbType.Decimal).Value = (decimal)sourceSMPostLocation;
                OracleRunner.ExecuteNonQuery(comm);
            }
        }

        /// <summary>
        /// Сбросить в null глобальный параметр обработки почты
        /// </summary>
        private void ClearSMPostSourceLocation()
        {
            const string q = "begin Zentemex.AdminCore.SetSourceSMPostLocation(null); end;";
            OracleRunner.ExecuteNonQuery(q, Connection);
        }

        /// <summary>
        /// Объекты, загруженные из базы перед загрузкой текущего пакета, хранящиеся в памяти
        /// </summary>
        private class OriginalPostObjectData
        {
            /// <summary>
            /// Набор объектных идентификаторов (первичных ключей) для чтения из базы
            /// </summary>
            public readonly Dictionary<string, object> objectIds;

            /// <summary>
            /// Группа объектов одного типа
            /// </summary>
            public PostObject post;

            public OriginalPostObjectData()
            {
                this.objectIds = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Загрузить объекты виртуального пакета
        /// </summary>
        /// <param name="reader">Ссылка на объект чтения виртуального пакета</param>
        /// <param name="postReply">Клиент для ответа в почту</param>
        /// <param name="progress">Прогрессбар</param>
        ///<param name="postReplySuccess">Добавлять ответ об успешной загрузке в ответ для почты,
        ///вместо ответа об ошибке</param>
        /// <param name="xHandler">Обработчик ошибок</param>
        private void UploadObjects(IVirtualPackageReader reader, IPostReplyClient postReply, Progress progress, bool postReplySuccess, IUploadExceptionHandler xHandler)
        {
            // There are three progress stages: collecting ids up to 5%, reading original groups up
            // to 15%, and uploading up to 99%.
            ICollection objs = reader.Objects;

            var allIds = new Dictionary<ZentemexObject, object>();
            //Группирование объектов одного типа для загрузки вместе
            var originalPosts = new Dictionary<string, OriginalPostObjectData>();
            try
            {
                //Накапливаем список загруженных объектов
                int itemNo = 0;
                progress.SetLimit(objs.Count, 5);
                foreach (PostObjectInfo postData in objs)
                {
                    // The dictionary is used as a set, so an object listed twice is locked only
                    // once.
                    allIds[postData.Id] = null;
                    if (PostObjectAdapter.IsGroupingObject(Factory, postData.Id.ObjectType))
                        FillOriginalIdentifiers(originalPosts, postData);

                    progress.SetPercent(++itemNo);
                }

                // All objects in the package are locked together before any read or write. Objects
                // that could not be locked are reported through the handler and then skipped.
                using (var locker = new LockMultiObjects(Connection, allIds.Keys))
                {
                    try
                    {
                        if (locker.HasErrors)                        
                            locker.HandleErrors(delegate(LockMultiObjectException x)
                            {
                                xHandler.HandleException(x, x.Id, null);
                            });

                        //По группам объектов заполняем post для загрузки объектов
                        progress.SetLimit(originalPosts.Count, 15);
                        ReadOriginalObjects(originalPosts, progress);

                        progress.SetLimit(objs.Count, 99);
                        UploadObjects(reader, objs, locker, originalPosts, xHandler, postReply,
                            progress, postReplySuccess);
                    }
                    catch (Exception x)
                    {
                        ServerErrorHandler.LogException(x);
                        throw;
                    }
                }
            }
            finally
            {
                // The group objects that were read are disposed even when locking or upload fails.
                foreach (OriginalPostObjectData originalData in originalPosts.Values)
                {
                    if (originalData != null)
                        DisposableObject.SafeDispose(originalData.post);
                }
            }
        }

        private void UploadObjects(IVirtualPackageReader reader, ICollection objs, LockMultiObjects locker,
            Dictionary<string, OriginalPostObjectData> original, IUploadExceptionHandler xHandler,
            IPostReplyClient postReply, Progress progress, bool postReplySuccess)
        {
            bool checkObjectVersion = IsCheckObjectVersionEnabled();

            //По очереди всем объектам делаем post
            int itemNo = 0;
            var uploadedIds = new Dictionary<ZentemexObject, object>();
            foreach (PostObjectInfo postData in objs)
            {
                try
                {
                    // Objects that failed to lock are skipped without a success log or a reply.
                    if (locker.HasErrors && locker.FailedObjects.ContainsKey(postData.Id))
                        continue;

                    PostObject originalByType = PostObjectAdapter.IsGroupingObject(Factory, postData.Id.ObjectType) ?
                        original[postData.Id.ObjectType].post : null;

                    if (checkObjectVersion)
                        CheckObjectVersion(postData.Id, postData.Info.ObjectVersion);

                    // A repeated id is written without the pre-read group original, because the
                    // first write already changed the database.
                    if (uploadedIds.ContainsKey(postData.Id))
                        UploadObject(reader, postData, null);
                    else
                    {
                        uploadedIds.Add(postData.Id, null);
                        UploadObject(reader, postData, originalByType);
                    }

                    // Forwarding and saving the version happen only after a successful write; a
                    // throw skips them and goes to the handler.
                    ForwardObject(postData);

                    if (checkObjectVersion)
                        if (postData.Info.ObjectVersion.HasValue)
                            SaveObjectVersion(postData.Id, postData.Info.ObjectVersion.Value);

                    xHandler.LogObject(postData.Id, true);

                    progress.SetPercent(++itemNo);
                    if (postReply != null)
                    {
                        if (postReplySuccess)
                        {
                            postReply.AddSuccess(postData.Id, VirtualPackageData.SafeQueueId(postData.Info.QueueId),
                                (int)postData.Info.Action,
                                postData.Info.ParamInt, postData.Info.ParamStr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Per-object errors go to the handler, and the loop continues with the next
                    // object.
                    xHandler.HandleException(ex, postData.Id, postData.Info);
                }
            }
        }

        private void SaveObjectVersion(ZentemexObject zentemexObject, DateTime objectVersion)
        {
            using (var comm = new OracleSafeCommand("Zentemex.Post.SaveObjectVersion", Connection))
            {
                comm.CommandType = CommandType.StoredProcedure;
                comm.Parameters.Add("aObjType", OracleDbType.Varchar2).Value = zentemexObject.ObjectType;
                comm.Parameters.Add("aObjID", OracleDbType.Varchar2).Value = zentemexObject.ObjectId;
                comm.Parameters.Add("aObjVersion", OracleDbType.Date).Value = objectVersion;
                OracleRunner.ExecuteNonQuery(comm);
            }
        }

        private void CheckObjectVersion(ZentemexObject zentemexObject, DateTime? objectVersion)
        {
            using (var comm = new OracleSafeCommand("Zentemex.Post.CheckObjectVersion", Connection))
            {
                comm.CommandType = CommandType.StoredProcedure;
                comm.Parameters.Add("aObjType", OracleDbType.Varchar2).Value = zentemexObject.ObjectType;
                comm.Parameters.Add("aObjID", OracleDbType.Varchar2).Value = zentemexObject.ObjectId;
                if (objectVersion.HasValue)
                {
                    comm.Parameters.Add("aObjVersion", OracleDbType.Date).Value = objectVersion.Value;
                }
                else
                {
                    comm.Parameters.Add("aObjVersion", OracleDbType.Date).Value = DBNull.Value;
                }
                
                OracleRunner.ExecuteNonQuery(comm);
            }
        }

        /// <summary>
        /// Прочитать объекты из базы
        /// </summary>
        /// <param name="original">Таблица идентификаторов по типам объектов</param>
        /// <param name="progress">Прогрессбар</param>
        private void ReadOriginalObjects(Dictionary<string, OriginalPostObjectData> original, Progress progress)
        {
            int itemNo = 0;
            //Перебираем все объекты из таблицы идентификаторов и осуществляем группированное чтение из базы
            foreach (KeyValuePair<string, OriginalPostObjectData> pair in original)
            {
                ReadOriginalObjectsByType(pair.Key, pair.Value);
                progress.SetPercent(++itemNo);
            }
        }

        /// <summary>
        /// Загрузить в post существующие объекты запрошенного типа objectType
        /// </summary>
        /// <param name="objectType">Тип объектов</param>
        /// <param name="originalData">Контейнер(в котором будут данные, найденные в базе данных)</param>
        /// <returns></returns>
        private void ReadOriginalObjectsByType(string objectType, OriginalPostObjectData originalData)
        {
            // A single placeholder object holds the rows of every object of this type, read in one
            // grouped query.
            originalData.post = new PostObject(Factory, new ZentemexObject(objectType, "<группа объектов>"));
            PostObjectAdapter adapter = PostObjectAdapterFactory.CreateAdapter(Factory, originalData.post);
            adapter.ReadObjects(Connection, originalData.objectIds.Keys);
        }

        /// <summary>
        /// Сформировать список объектных идентификаторов(первичных ключей) PostObject данных для
        /// последующего чтения из БД
        /// </summary>
        /// <param name="original">Таблица объектных идентификаторов</param>
        /// <param name="postData">Описание почтового объекта</param>
        private static void FillOriginalIdentifiers(Dictionary<string, OriginalPostObjectData> original, PostObjectInfo postData)
        {
            OriginalPostObjectData originalData;
            if (!original.TryGetValue(postData.Id.ObjectType, out originalData))
            {
                originalData = new OriginalPostObjectData();
                original.Add(postData.Id.ObjectType, originalData);
            }
            // Composite ids group by the part before the tab, so "A\tB" and "A\tC" are read
            // together under "A".
            string primaryId = GetPrimaryId(postData.Id.ObjectId);
            originalData.objectIds[primaryId] = null;
        }

        /// <summary>
        /// Вычислить первичный ключ для составного: первичный ключ.вторичный ключ(для группового чтения)
        /// </summary>
        /// <param name="id">Ссылка на идентификатор объекта</param>
        /// <returns></returns>
        private static string GetPrimaryId(string id)
        {
            int i = id.IndexOf('\t');
            if (i < 0)
                return id;
            return id.Substring(0, i);
        }

        /// <summary>
        /// Загрузить объект в базу если возможно
        /// </summary>
        /// <param name="reader">Ссылка на объект чтения виртуального пакета</param>
        /// <param name="postData">Описание почтового объекта</param>
        /// <param name="originalByType">Ссылка на группу исходных объектов (null, если операции
        /// над группой объектов недопустимы)</param>
        private void UploadObject(IVirtualPackageReader reader, PostObjectInfo postData,
            PostObject originalByType)
        {
            PostObject post;

            switch (postData.Info.Action)
            {
                case Objects.PostAction.Add:
                case Objects.PostAction.Change:
                    post = ReadObject(postData.Id, postData.RealFillData, reader);
                    break;
                case Objects.PostAction.Delete:
                    // A delete needs only the id, and no content is read from the package.
                    post = new PostObject(Factory, postData.Id);
                    break;
                default:
                    throw new InternalException("Неизвестная почтовая операция");
            }

            try
            {
                post.Info = postData.Info;

                PostObjectAdapter adapter = PostObjectAdapterFactory.CreateAdapter(Factory, post);
                adapter.WriteObject(Connection, originalByType);
            }
            finally
            {
                // The deserialized object is disposed whether or not the write succeeds.
                if (post != null)
                    post.Dispose();
            }
        }

        /// <summary>
        /// Прочитать объект из данного потока
        /// </summary>
        /// <param name="id">Идентификатор объекта</param>
        /// <param name="realFillData">Таблицы с фактически заполненными полями</param>
        /// <param name="reader">Ридер</param>
        /// <returns></returns>
        private PostObject ReadObject(ZentemexObject id, IDictionary realFillData,
            IVirtualPackageReader reader)
        {
            using (var formatter = new PostObjectV30Formatter())
            {
                formatter.VirtualPackageReader = reader;
                return formatter.Deserialize(Factory, id, realFillData);
            }
        }

        /// <summary>
        /// Отправить объект адресату, если в посылке задан тип процесса
        /// </summary>
        /// <param name="postData">Описание почтового объекта</param>
        private void ForwardObject(PostObjectInfo postData)
        {
            // не осуществляем пересылку объекта Запрос на расходную операцию
            // - есть свой алгоритм загрузки
            if (postData.Id.ObjectType == "RQ")
                return;

            using (OracleSafeCommand sqlComm = new OracleSafeCommand("Zentemex.SMPostForward", Connection))
            {
                sqlComm.CommandType = CommandType.StoredProcedure;
                sqlComm.Parameters.Add("srcDb", OracleDbType.Decimal).Value = (decimal)postData.Info.SourceDBId;
                sqlComm.Parameters.Add("oType", OracleDbType.Char).Value = postData.Id.ObjectType;
                sqlComm.Parameters.Add("oID", OracleDbType.Varchar2).Value = postData.Id.ObjectId;
                sqlComm.Parameters.Add("pInt", OracleDbType.Decimal).Value = (decimal)postData.Info.ParamInt;
                sqlComm.Parameters.Add("pStr", OracleDbType.Varchar2).Value =
                    postData.Info.ParamStr.Length == 0 ? System.Convert.DBNull : postData.Info.ParamStr;
                sqlComm.Parameters.Add("pTransMode", OracleDbType.Decimal).Value = (decimal)postData.Info.Action;
                sqlComm.Parameters.Add("pComment", OracleDbType.Varchar2).Value =
                    postData.Info.Commentary.Length == 0 ? System.Convert.DBNull : postData.Info.Commentary;

                OracleRunner.ExecuteNonQuery(sqlComm);
            }
        }
    }
}
