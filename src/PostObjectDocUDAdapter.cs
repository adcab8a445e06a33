using System.Data;

using Britevex.Core;
using Britevex.Server.Database;
using Britevex.Objects;

namespace Britevex.Post
{
    /// <summary>
    /// УД на сервере
    /// </summary>
    public class PostObjectDocUDAdapter: PostObjectDocumentAdapter
    {
        /// <summary>
        /// Конструктор адаптера для документа
        /// </summary>
        /// <param name="factory">Ссылка на фабрику</param>
        /// <param name="owner">Ссылка на объект владелец(в схеме которого находится)</param>
        public PostObjectDocUDAdapter(PostObjectSchemeFactory factory, PostObject owner)
            : base(factory, owner)
        {
        }

        /// <summary>
        /// Прочитать объект из базы, приведя коды табачных марок к виду без разделителей
        /// </summary>
        /// <param name="connection">Текущее соединение с базой</param>
        /// <param name="post">Заполняемый post объект</param>
        protected override bool ReadObject(OracleTransConn connection, PostObject post)
        {
            // Mark codes are normalized only after a successful read, so that comparisons with
            // incoming data use the form without separators.
            bool isLoaded = base.ReadObject(connection, post);

            const string SPECTOBACCOUD = "SMSPECTOBACCOUD";
            if (isLoaded && post.Content.Tables.Contains(SPECTOBACCOUD))
            {
                DataTable data = post.Content.Tables[SPECTOBACCOUD];
                string markCode;

                foreach (DataRow row in data.Rows)
                {
                    markCode = row["MARKCODE"].ToString();
                    row["MARKCODE"] = BarcodeRecognizerEngine.TobaccoMarkWithoutSeparators(markCode, true);
                }
            }

            return isLoaded;
        }
    }
}
