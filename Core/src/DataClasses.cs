/*
 * Plain data holders with no Table or Column attributes, so no table is mapped to them.
 * DataRequestWithUserName is the shape that CoreService's FindRequest and GetRandomRequests send
 * to clients: a request's fields, with its author's UserName and DateRegistration beside them.
 */
using System;

namespace Core
{
    public class DataSpecialDialogs
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Status { get; set; }
        public string StatusColor { get; set; }
        public DateTime DateStamp { get; set; }
    }

    public class DataSpecialRequest
    {
        public int Id { get; set; }
        public string Message { get; set; }
        public int UserId { get; set; }
        public DateTime DateStamp { get; set; }
        public int ResponcesCount { get; set; }
        public int Status { get; set; }
    }

    public class DataRequestWithUserName
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public int UserId { get; set; }
        public string Message { get; set; }
        public DateTime DateStamp { get; set; }
        public DateTime DateRegistration { get; set; }
    }
}
