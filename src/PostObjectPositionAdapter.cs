using System;
using System.Collections;
using System.Data;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Post
{
    /// <summary>
    /// Обработчик почтового объекта-должности предприятия
    /// </summary>
    public class PostObjectPositionAdapter : PostObjectOneFieldKeyAdapter
    {
        // содержимое удаленных модулей и функциональных ролей
        private ArrayList m_arModuleRole;
        private ArrayList m_arFuncRole;

        public PostObjectPositionAdapter(PostObjectSchemeFactory factory, PostObject owner)
            : base(factory, owner)
        {
            m_arModuleRole = new ArrayList();
            m_arFuncRole = new ArrayList();
        }

        /// <summary>
        /// Перезаписать объект
        /// </summary>
        /// <param name="transaction">подключение к серверу, с загруженной транзакцией</param>
        protected override void WriteNewObject(OracleTransConn transaction)
        {
            // установить основные параметры объекта
            base.WriteNewObject(transaction);

            // обновить/удалить/распределить отрабочие роли позиции
            EndUpdatePosition(transaction, true);
        }

        /// <summary>
        /// Обновить сохраненный объект в БД
        /// </summary>
        /// <param name="oldPost">сохраненный объект</param>
        /// <param name="transaction">подключение к серверу, с загруженной транзакцией</param>
        protected override void WriteExistingObject(OracleTransConn transaction, PostObject oldPost)
        {
            // подготовить объект к обновлению
            BeginUpdatePosition(transaction, oldPost);

            // установить основные параметры объекта
            base.WriteExistingObject(transaction, oldPost);

            // обновить/удалить/распределить рабочие роли
            EndUpdatePosition(transaction, false);
        }

        /// <summary>
        /// подготовить к редактированию объект
        /// </summary>
        /// <param name="oldPost">сохраненный объект</param>
        /// <param name="transaction">активное подключение к БД</param>
        private void BeginUpdatePosition(OracleTransConn transaction, PostObject oldPost)
        {
            // сохранить у себя списки <модуль,роль>
            m_arModuleRole.Clear();
            // The stored position's modules and functions; DataTableCollection returns null for
            // a missing table, so stored content without SMGRANTEDMODULES or SMGRANTEDFUNCTIONS
            // throws here.
            foreach (DataRow dr in oldPost.Content.Tables["SMGRANTEDMODULES"].Rows)
            {
                m_arModuleRole.Add(dr["APPID"]);
            }

            // сохранить у себя список <операция,роль>
            m_arFuncRole.Clear();
            foreach (DataRow dr in oldPost.Content.Tables["SMGRANTEDFUNCTIONS"].Rows)
            {
                m_arFuncRole.Add(dr["FUNCID"]);
            }
        }

        /// <summary>
        /// отозвать рабочие роли - модули и операции
        /// </summary>
        /// <param name="transaction">активное подключение к БД</param>
        /// <param name="isModule">признак отзывания модуля или операции</param>
        /// <param name="roleID">код рабочей роли</param>
        private void RevokeRole(OracleTransConn transaction, bool isModule, string roleID)
        {
            string strSql = "Zentemex.AdminOffice.SMPostRevokeRole";
            using (var cmdRevokeCommand = new OracleSafeCommand(strSql, transaction))
            {
                cmdRevokeCommand.CommandType = CommandType.StoredProcedure;
                // The flag is passed as text: "1" revokes a module and "0" revokes a function.
                cmdRevokeCommand.Parameters.Add("m", OracleDbType.Varchar2).Value = isModule ? "1" : "0";
                cmdRevokeCommand.Parameters.Add("r", OracleDbType.Int32).Value = roleID;
                cmdRevokeCommand.Parameters.Add("p", OracleDbType.Int32).Value = Owner.Id.ObjectId;

                OracleRunner.ExecuteNonQuery(cmdRevokeCommand);
            }
        }

        /// <summary>
        /// изменить рабочие роли
        /// </summary>
        /// <param name="transaction">активное подключение к БД</param>
        /// <param name="bNewRole">новая роль или модифицированная</param>
        private void EndUpdatePosition(OracleTransConn transaction, bool bNewRole)
        {
            string strSql;

            // создать роль для позиции при необходимости
            if (bNewRole)
            {
                strSql = "Zentemex.AdminOffice.SMPostCreatePosRole";

                using (var cmdCreateRole = new OracleSafeCommand(strSql, transaction))
                {
                    cmdCreateRole.CommandType = CommandType.StoredProcedure;
                    cmdCreateRole.Parameters.Add("p", OracleDbType.Int32).Value = Owner.Id.ObjectId;
                    OracleRunner.ExecuteNonQuery(cmdCreateRole);
                }
            }
            else
            {
                // отозвать модули и функции, которые удалили через почту
                foreach (var module in m_arModuleRole)
                {
                    RevokeRole(transaction, true, module.ToString());
                }

                foreach (var function in m_arFuncRole)
                {
                    RevokeRole(transaction, false, function.ToString());
                }
            }

            // предоставить позициям роли
            strSql = "Zentemex.AdminOffice.SMPostGrantPosRoles";

            using (var cmdGrant = new OracleSafeCommand(strSql, transaction))
            {
                cmdGrant.CommandType = CommandType.StoredProcedure;
                cmdGrant.Parameters.Add("p", OracleDbType.Int32).Value = Owner.Id.ObjectId;

                OracleRunner.ExecuteNonQuery(cmdGrant);
            }
        }
    }
}
