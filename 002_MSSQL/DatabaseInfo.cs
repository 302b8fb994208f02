/*
 * Holds server and database facts read from the single row that SqlScript returns: server name and
 * version, database name, connection properties of the current session, and the newest modify_date
 * among the database's objects in both server-local time and UTC. The column aliases in the script
 * match these property names.
 */
using System;

namespace Obnelio.AdoNet.MSSQL
{
    /// <summary>
    /// Информация о базе данных
    /// </summary>
    public class DatabaseInfo
    {

        /// <summary>
        /// Имя сервера
        /// </summary>
        public string ServerName { get; set; }
        /// <summary>
        /// Версия сервера
        /// </summary>
        public string ServerVersion { get; set; }
        /// <summary>
        /// Наименование базы данных
        /// </summary>
        public string Name {get; set;}

        /// <summary>
        /// Последнее изменение структуры у объекта
        /// </summary>
        public DateTime LastModifiedStructureUTC { get; set; }
        /// <summary>
        /// Последнее изменение структуры у объекта
        /// </summary>
        public DateTime LastModifiedStructure { get; set; }

        public string NetTransport { get; set; }

        public string ProtocolType { get; set; }

        /// <summary>
        /// These come from CONNECTIONPROPERTY, which returns NULL where a value does not apply,
        /// such as the TCP port of a shared-memory connection.
        /// </summary>
        public string IPAddress { get; set; }

        public string TcpPort { get; set; }

        public static string SqlScript()
        {
            // The UTC column shifts the local maximum by the current minute offset: on a UTC+3
            // server DATEDIFF gives -180, so 12:00 local becomes 09:00 UTC.
            return @" DECLARE @max_modify_date datetime = (SELECT max(modify_date) FROM [sys].[objects]);
            SELECT 
                @@VERSION as [ServerVersion],
                @@SERVERNAME as [ServerName], 
                DB_NAME() as [Name], 

                CONNECTIONPROPERTY('net_transport') AS NetTransport,
                CONNECTIONPROPERTY('protocol_type') AS ProtocolType,
                CONNECTIONPROPERTY('auth_scheme') AS AuthScheme,
                CONNECTIONPROPERTY('local_net_address') AS IPAddress,
                CONNECTIONPROPERTY('local_tcp_port') AS TcpPort,

                DATEADD(MINUTE, DATEDIFF(MINUTE, GETDATE(), GETUTCDATE()), @max_modify_date) as [LastModifiedStructureUTC],
                @max_modify_date as [LastModifiedStructure];";
        }
    }
}
