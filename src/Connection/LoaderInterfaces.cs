/*
 * Contracts for the host: a downloader that writes virtual packages for a target location, an
 * uploader that reads them at a source location, and a handler that logs and counts upload errors.
 * Each loader can be initialized either from credentials, which returns the opened
 * IOracleDatabase, or from an existing connection. The shown host calls Initialize before
 * CreateVirtualPackage or UploadVirtualPackage.
 */
using System;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;

namespace Britevex.Post.Connection
{
    /// <summary>
    /// What the host calls on PostDownloader.
    /// </summary>
    public interface ISmPostDownloader
    {
        /// <summary>
        /// This credential form returns the connection it opens, so a caller can reuse it with the
        /// other overload on a second loader.
        /// </summary>
        IOracleDatabase Initialize(string databaseName, string userName, string password, int processHandle,
            int targetSMPostLocation, ISmPostSessionParams sessionParameters);
        void Initialize(IOracleDatabase connection, int targetSMPostLocation, ISmPostSessionParams sessionParameters);
        /// <summary>
        /// Results go to postReply, and progress goes to the callback as percent from 0 to 100.
        /// </summary>
        void CreateVirtualPackage(int virtualPackageId, IPostReplyClient postReply, ShowProgress progress);
        /// <summary>
        /// This overload works from an already read package record and writes through the given
        /// writer instead of choosing files itself.
        /// </summary>
        void CreateVirtualPackage(VirtualPackageRecord virtualPackRecord, IVirtualPackageWriter writer,
            IPostReplyClient postReply, ShowProgress progress);
        void SetTargetDBId(int iTargetDBId);
        void Close();
    }

    /// <summary>
    /// What the host calls on PostUploader.
    /// </summary>
    public interface ISmPostUploader
    {
        IOracleDatabase Initialize(string databaseName, string userName, string password, int processHandle,
            int sourceSMPostLocation, ISmPostSessionParams sessionParameters);
        void Initialize(IOracleDatabase connection, int sourceSMPostLocation, ISmPostSessionParams sessionParameters);
        /// <summary>
        /// fullName is the package file path; postReplySuccess and xHandler may be omitted,
        /// defaulting to false and null.
        /// </summary>
        void UploadVirtualPackage(string fullName, IPostReplyClient postReply, ShowProgress progress,
            bool postReplySuccess = false, IUploadExceptionHandler xHandler = null);
        void UploadVirtualPackage(IVirtualPackageReader reader, IPostReplyClient postReply, ShowProgress progress,
            bool postReplySuccess, IUploadExceptionHandler xHandler);
        void Close();
    }

    /// <summary>
    /// Logs and counts the errors of an upload.
    /// </summary>
    public interface IUploadExceptionHandler
    {
        /// <summary>
        /// The handler is given a transactional connection, which it can use for its logging.
        /// </summary>
        void AttachConnection(OracleTransConn connection);
        void HandleException(Exception x, ZentemexObject id, PostInfo postInfo);
        void LogObject(ZentemexObject id, bool success);
        void LogUploadException(ZentemexObject id, PostInfo postInfo, Exception x);
    }
}
