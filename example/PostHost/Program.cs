/*
 * Command-line host that runs one download or one upload of a virtual package and prints the
 * results. Main checks the arguments and hands them to Download or Upload. Each of these builds a
 * SessionParameters chain, initializes a loader with the credentials and this process id, runs it
 * with a fresh reply object and the ShowProgress callback, and prints the reply entries once the
 * loader is disposed. Main returns 0 on success, 1 on any exception and 2 with the usage text for
 * unrecognized arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Britevex.Objects;
using Britevex.Post;
using Britevex.Post.Connection;

namespace PostHost
{
    /// <summary>
    /// The session settings that the host hands in.
    /// </summary>
    public class SessionParameters : ISmPostSessionParams
    {
        /// <summary>
        /// Keys are enum member names, as Set writes them with ToString, so GetValue must be asked
        /// with that same name, such as "PostDirectory".
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public SessionParameters Set(PostSessionParameter parameter, string value)
        {
            // Setting the same parameter again overwrites the earlier value; returning this lets
            // calls be chained.
            values[parameter.ToString()] = value;
            return this;
        }

        public string GetValue(string name)
        {
            string value;
            // An unset name yields null rather than throwing.
            return values.TryGetValue(name, out value) ? value : null;
        }
    }

    /// <summary>
    /// The host's part: starts a download or an upload of one virtual package and prints what
    /// comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // Download needs exactly seven arguments, e.g. "download db u p 12 3 out", where
                // 12 is the package id and 3 the target location.
                if (args.Length == 7 && args[0] == "download")
                    return Download(args[1], args[2], args[3], Number(args[4]), Number(args[5]), args[6]);
                // Upload takes six or seven arguments; without the seventh, max errors is "-1",
                // which the enum's comment calls no limit.
                if ((args.Length == 6 || args.Length == 7) && args[0] == "upload")
                    return Upload(args[1], args[2], args[3], args[4], Number(args[5]), args.Length == 7 ? args[6] : "-1");
            }
            catch (Exception ex)
            {
                // This also catches FormatException from Number, so a non-numeric id gives exit
                // code 1 rather than the usage text.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Console.Error.WriteLine("PostHost download <database> <user> <password> <virtual package id> <target location> <post dir>");
            Console.Error.WriteLine("PostHost upload   <database> <user> <password> <package file> <source location> [<max errors>]");
            return 2;
        }

        private static int Download(string database, string user, string password, int virtualPackageId, int target, string postDirectory)
        {
            // The post directory must exist before the loader is given it; CreateDirectory does
            // nothing if it already exists.
            Directory.CreateDirectory(postDirectory);
            PostReplyObject reply = new PostReplyObject();
            using (PostDownloader loader = new PostDownloader())
            {
                ISmPostDownloader downloader = loader;
                downloader.Initialize(database, user, password, Environment.ProcessId, target,
                    new SessionParameters().Set(PostSessionParameter.PostDirectory, postDirectory));
                downloader.CreateVirtualPackage(virtualPackageId, reply, ShowProgress);
            }
            // This runs after the loader is disposed; for package 12 and target 3 it matches files
            // such as "x_12_3.SVP".
            foreach (string file in Directory.GetFiles(postDirectory, "*_" + virtualPackageId + "_" + target + ".SVP"))
                Console.WriteLine("Package: " + file);
            PrintEntries(reply);
            return 0;
        }

        private static int Upload(string database, string user, string password, string packageFile, int source, string maxErrors)
        {
            PostReplyObject reply = new PostReplyObject();
            using (PostUploader loader = new PostUploader())
            {
                ISmPostUploader uploader = loader;
                uploader.Initialize(database, user, password, Environment.ProcessId, source,
                    new SessionParameters()
                        .Set(PostSessionParameter.MaxPostExceptions, maxErrors)
                        .Set(PostSessionParameter.OneTransactionPerActionGroup, "1"));
                // The fourth argument true is postReplySuccess; no exception handler is passed, so
                // the interface default of null applies.
                uploader.UploadVirtualPackage(packageFile, reply, ShowProgress, true);
            }
            // These reply fields are read only after the using block has disposed the uploader.
            Console.WriteLine("Package {0}, version {1}, database {2} version {3}",
                reply.VirtualPackageId, reply.PackageVersion, reply.DbaseGuid, reply.DbaseVersion);
            PrintEntries(reply);
            return 0;
        }

        private static void PrintEntries(PostReply reply)
        {
            // Each entry prints its object's full name, queue id and either "OK" or its error
            // message, separated by tabs.
            foreach (PostReplyEntry entry in reply.Entries)
                Console.WriteLine("{0}\t{1}\t{2}", entry.Id.FullName, entry.QueueId,
                    entry.Error == null ? "OK" : entry.Error.Message);
        }

        private static void ShowProgress(object sender, int percent)
        {
            Console.WriteLine("{0}%", percent);
        }

        private static int Number(string text)
        {
            // Invariant culture makes parsing independent of the machine's settings; bad input
            // throws and is caught in Main.
            return int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
