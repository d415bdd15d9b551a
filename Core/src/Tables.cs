/*
 * LINQ to SQL mappings of the MFDB tables. Each class is one table and each Column property is the
 * column of the same name. DatabaseManager takes and returns these classes as rows, and
 * CoreService sends some of them, such as News and ChatMessages, to clients. Only News and
 * Sessions leave Id to the database.
 */
using System;
using System.Data.Linq.Mapping;

namespace Core
{
    [Table(Name = "dbo.News")]
    public class News
    {
        /// <summary>
        /// With IsDbGenerated, the database assigns Id on insert and LINQ to SQL reads it back into
        /// the object, so a new News is added without an Id, as example/Program.cs does.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int Id { get; set; }
        [Column] public int Region { get; set; }
        [Column] public DateTime DateStamp { get; set; }
        [Column] public string Message { get; set; }
    }

    [Table(Name = "dbo.ChatSessions")]
    public class ChatSessions
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        /// <summary>
        /// The Guid text that CreateChat returns; clients pass it back as their chat token.
        /// </summary>
        [Column] public string KeyString { get; set; }
        /// <summary>
        /// Id of the paired chat session; 0 means no partner yet, which FindOrExistStranger checks.
        /// </summary>
        [Column] public int GuestChatId { get; set; }
        /// <summary>
        /// The last IsConnected value given to UpdateChatSession; false until then.
        /// </summary>
        [Column] public bool Status { get; set; }
        [Column] public DateTime DateStamp { get; set; }
    }

    [Table(Name = "dbo.ChatMessages")]
    public class ChatMessages
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        /// <summary>
        /// Id of the ChatSessions row of the side that wrote the message.
        /// </summary>
        [Column] public int ChatSessionId { get; set; }
        [Column] public string Message { get; set; }
    }

    [Table(Name = "dbo.Users")]
    public class Users
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public string UserName { get; set; }
        [Column] public string Password { get; set; }
        [Column] public string IP { get; set; }
        [Column] public DateTime DateRegistration { get; set; }
    }

    [Table(Name = "dbo.Dialogs")]
    public class Dialogs
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public int InitialUserId { get; set; }
        [Column] public int UserId { get; set; }
        [Column] public int Status { get; set; }
        [Column] public DateTime DateStamp { get; set; }
    }

    [Table(Name = "dbo.Messages")]
    public class Messages
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public int FromUserId { get; set; }
        [Column] public int ToUserId { get; set; }
        [Column] public DateTime DateStamp { get; set; }
        [Column] public string Message { get; set; }
    }

    [Table(Name = "dbo.Requests")]
    public class Requests
    {
        /// <summary>
        /// Not database generated, so callers take an Id from DatabaseManager.GetNextIdForRequests
        /// first, as the tests and the example do.
        /// </summary>
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public int UserId { get; set; }
        [Column] public string Message { get; set; }
        [Column] public DateTime DateStamp { get; set; }
        [Column] public int Status { get; set; }
    }

    [Table(Name = "dbo.Responces")]
    public class Responces
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public int RequestId { get; set; }
        [Column] public int UserId { get; set; }
        [Column] public DateTime DateStamp { get; set; }
        [Column] public string Message { get; set; }
    }

    [Table(Name = "dbo.Logs")]
    public class Logs
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public string Message { get; set; }
    }

    [Table(Name = "dbo.Sessions")]
    public class Sessions
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int Id { get; set; }
        /// <summary>
        /// Users.Id of the logged-in user; CoreService passes it to request searches as the caller.
        /// </summary>
        [Column] public int LoginId { get; set; }
        [Column] public string KeyString { get; set; }
        /// <summary>
        /// CoreService derives the token's expiry from this value.
        /// </summary>
        [Column] public DateTime StartDate { get; set; }
        [Column] public bool IsAlive { get; set; }
    }
}
