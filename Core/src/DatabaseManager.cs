/*
 * Wraps one LINQ to SQL data context and exposes data-access methods for news, anonymous chat
 * sessions and messages, user dialogs and messages, requests and their responses, users, login
 * sessions and logs. Every data method first calls CheckConnection so the connection is open, then
 * queries with LINQ, submits tracked changes, or runs hand-written SQL through ExecuteQuery with
 * positional parameters. Several Ids are computed as the current maximum plus one. AddChatSession,
 * AddChatMessage and AddUser do that computation and the insert under one static lock shared by
 * all instances. Paged readers count first, shrink the page size to what remains after the offset,
 * and return null instead of an empty list when nothing lies past the offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    /// <summary>
    /// Owns a single data context for its whole lifetime. Dispose closes the connection and then
    /// disposes the context. Instances share nothing but the static lock.
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Every method queries and submits through this context. The context keeps tracking
        /// entities loaded by earlier calls, so changes made to those objects are written by the
        /// next SubmitChanges, whichever method runs it.
        /// </summary>
        private MFDBDataContext db;
        /// <summary>
        /// Being static, it serialises the max-plus-one Id computation and insert across every
        /// DatabaseManager in this process. The Id helpers for logs, dialogs, messages, requests
        /// and responses take no lock themselves.
        /// </summary>
        private static readonly object nextIdLock = new object();

        /// <summary>
        /// Passes the connection string straight to the data context. The connection is opened
        /// later by CheckConnection.
        /// </summary>
        public DatabaseManager(string ConnectionString)
        {
            db = new MFDBDataContext(ConnectionString);
        }
        /// <summary>
        /// Relies on whatever default the data context's parameterless constructor supplies.
        /// </summary>
        public DatabaseManager()
        {
            db = new MFDBDataContext();
        }
        /// <summary>
        /// Closes the underlying connection explicitly before disposing the context.
        /// </summary>
        public void Dispose()
        {
            db.Connection.Close();
            db.Dispose();
        }

        /// <summary>
        /// Opens the connection only when its state is Closed or Broken and leaves other states
        /// alone. The single | evaluates both comparisons, which changes nothing here.
        /// </summary>
        public void CheckConnection()
        {
            if ((db.Connection.State == System.Data.ConnectionState.Broken) | 
                (db.Connection.State == System.Data.ConnectionState.Closed))
            {
                db.Connection.Open();
            }
        }

        //News
        public void AddNews(News news)
        {
            CheckConnection();
            db.News.InsertOnSubmit(news);
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns the newest newsCount items of one region, ordered by DateStamp descending. A
        /// newsCount below 1, or no matching rows, gives null, never an empty list.
        /// </summary>
        public List<News> GetNews(int newsCount, int region)
        {
            CheckConnection();
            if (newsCount < 1)
                return null;

            var find = from tmp in db.News
                       where tmp.Region == region
                       orderby tmp.DateStamp descending
                       select tmp;
            // Both Take branches return every row up to newsCount. For example, with 3 rows and
            // newsCount 5, Take(3) yields all three. The count is what turns an empty result into
            // null.
            int newsFindCount = find.Count();
            if (newsFindCount >= newsCount)
                return find.Take(newsCount).ToList<News>();
            else if (newsFindCount == 0)
                return null;
            else
                return find.Take(newsFindCount).ToList<News>();
        }

        //Chat
        public ChatSessions CheckMySession(int SessionId)
        {
            CheckConnection();
            // A session is returned only once it has a partner: a missing row or a GuestChatId of
            // 0 gives null. GetChatSessionById, by contrast, returns the row whatever its
            // GuestChatId.
            List<ChatSessions> find =
                (from tmp in db.ChatSessions
                 where tmp.Id == SessionId
                 select tmp).ToList<ChatSessions>();
            if (find.Count == 0 || find[0].GuestChatId == 0)
                return null;
            else
                return find[0];
        }
        /// <summary>
        /// Applies the same partner rule as the Id overload, matched on KeyString instead. If
        /// several sessions share the token, only the first row returned is examined.
        /// </summary>
        public ChatSessions CheckMySession(string Token)
        {
            CheckConnection();
            List<ChatSessions> find =
                (from tmp in db.ChatSessions
                 where tmp.KeyString == Token
                 select tmp).ToList<ChatSessions>();
            if (find.Count == 0 || find[0].GuestChatId == 0)
                return null;
            else
                return find[0];
        }
        /// <summary>
        /// Returns the session with this Id regardless of GuestChatId or Status, or null when none
        /// exists.
        /// </summary>
        public ChatSessions GetChatSessionById(int Id)
        {
            CheckConnection();
            List<ChatSessions> find = (from tmp in db.ChatSessions
                                       where tmp.Id == Id
                                       select tmp).ToList<ChatSessions>();
            if (find.Count > 0)
                return find[0];
            else
                return null;
        }
        /// <summary>
        /// Matches on KeyString and returns the first matching row, or null.
        /// </summary>
        public ChatSessions GetChatSessionById(string token)
        {
            CheckConnection();
            List<ChatSessions> find = (from tmp in db.ChatSessions
                                       where tmp.KeyString == token
                                       select tmp).ToList<ChatSessions>();
            if (find.Count > 0)
                return find[0];
            else
                return null;
        }
        /// <summary>
        /// Picks one waiting session at random for the caller to pair with. A candidate has
        /// GuestChatId 0 and Status true, a DateStamp within the last minute, and is not the
        /// caller's own Id. The count and the Skip query use the same filter but are each evaluated
        /// separately against the database.
        /// </summary>
        public ChatSessions GetRandomChatSession(int mySession)
        {
            CheckConnection();
            // A session qualifies only while DateStamp plus one minute is later than now, so a
            // session stamped at time t stays eligible until just before t plus 60 seconds.
            // UpdateChatSession(int) renews the stamp.
            int CountFind = (from tmp in db.ChatSessions where (tmp.GuestChatId == 0) && (tmp.Status == true) && 
                                 (tmp.DateStamp.AddMinutes(1) > DateTime.Now) && (tmp.Id != mySession) select tmp).Count();
            if (CountFind == 0)
                return null;
            try
            {
                Random rndm = new Random();
                // Random.Next(CountFind) yields 0 to CountFind-1. With 4 waiting sessions, RCount
                // is 0 to 3, and Skip(RCount).Take(1) selects one of them.
                int RCount = rndm.Next(CountFind);
                var find = (from tmp in db.ChatSessions
                            where (tmp.GuestChatId == 0) && (tmp.Status == true) && 
                                 (tmp.DateStamp.AddMinutes(1) > DateTime.Now) && (tmp.Id != mySession)
                            select tmp).Skip(RCount).Take(1).ToList<ChatSessions>();
                // If the matching set shrank between the count and this query, find is empty and
                // indexing it throws ArgumentOutOfRangeException, which the catch turns into null.
                return find[0];
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
        /// <summary>
        /// Sets DateStamp to now for the session with this Id, keeping it inside the one-minute
        /// window GetRandomChatSession uses. An unknown Id changes nothing, but SubmitChanges still
        /// runs.
        /// </summary>
        public void UpdateChatSession(int Id)
        {
            CheckConnection();
            var find = from tmp in db.ChatSessions
                       where tmp.Id == Id
                       select tmp;
            foreach (ChatSessions elment in find)
            {
                elment.DateStamp = DateTime.Now;
            }
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns the Id of the first session with this KeyString, or -1 when none matches, so
        /// callers test for -1 rather than null.
        /// </summary>
        public int GetChatSessionByToken(string token)
        {
            CheckConnection();
            List<int> find = (from tmp in db.ChatSessions
                              where tmp.KeyString == token
                              select tmp.Id).ToList<int>();
            if (find.Count < 1)
                return -1;
            return find[0];
        }
        /// <summary>
        /// Sets Status on the session with this Id. A false status removes the session from
        /// GetRandomChatSession's candidates.
        /// </summary>
        public void UpdateChatSessionStatus(int Id, bool Status)
        {
            CheckConnection();
            var find = from tmp in db.ChatSessions
                       where tmp.Id == Id
                       select tmp;
            foreach (ChatSessions element in find)
            {
                element.Status = Status;
            }
            db.SubmitChanges();
        }
        /// <summary>
        /// Copies GuestChatId and Status from the argument onto the stored row with the same Id and
        /// sets DateStamp to the current time. Other fields of the argument are ignored. Storing a
        /// non-zero GuestChatId is what makes CheckMySession start returning the session.
        /// </summary>
        public void UpdateChatSession(ChatSessions chatSessions)
        {
            CheckConnection();
            var finds = from tmp in db.ChatSessions
                        where tmp.Id == chatSessions.Id
                        select tmp;
            foreach (var find in finds)
            {
                find.GuestChatId = chatSessions.GuestChatId;
                find.DateStamp = DateTime.Now;
                find.Status = chatSessions.Status;
            }
            db.SubmitChanges();
        }
        /// <summary>
        /// Assigns the next Id and sets Status to true, overwriting whatever the caller set, then
        /// inserts the session and returns the assigned Id.
        /// </summary>
        public int AddChatSession(ChatSessions chatSession)
        {
            CheckConnection();
            // Holding the lock from Id computation through SubmitChanges stops two callers in this
            // process from reading the same maximum. Otherwise both could compute, say, 8, and the
            // second insert would carry a duplicate key.
            lock (nextIdLock)
            {
                chatSession.Id = GetNextIdForChatSessions();
                chatSession.Status = true;
                db.ChatSessions.InsertOnSubmit(chatSession);
                db.SubmitChanges();
            }
            return chatSession.Id;
        }
        /// <summary>
        /// Uses the same locked max-plus-one pattern as AddChatSession, for chat messages. The
        /// returned Id is what the AfterId cursor of GetChatMessages advances on.
        /// </summary>
        public int AddChatMessage(ChatMessages chatMessage)
        {
            CheckConnection();
            lock (nextIdLock)
            {
                chatMessage.Id = GetNextIdForChatMessages();
                db.ChatMessages.InsertOnSubmit(chatMessage);
                db.SubmitChanges();
            }
            return chatMessage.Id;
        }
        /// <summary>
        /// Returns both sides' messages with Id greater than AfterId, in Id order, so a caller can
        /// poll by passing the largest Id it has seen. AfterId 0 returns everything, since Ids
        /// start at 1. The result is never null but may be empty.
        /// </summary>
        public List<ChatMessages> GetChatMessages(int ChatSession1, int ChatSession2, int AfterId)
        {
            CheckConnection();
            return (from tmp in db.ChatMessages
                    where ((tmp.ChatSessionId == ChatSession1) || (tmp.ChatSessionId == ChatSession2)) && (tmp.Id > AfterId)
                    orderby tmp.Id
                    select tmp).ToList<ChatMessages>();
        }

        /// <summary>
        /// Returns the user with this Id, or null. The query object is never null itself; Count()
        /// and ToList() each run their own query.
        /// </summary>
        public Users GetUser(int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Users
                where tmp.Id == UserId
                select tmp;
            if (find == null || find.Count() == 0)
                return null;
            return find.ToList<Users>()[0];
        }
        //Diagolist
        public void ChangeDialogsStatus(int InitialUserId, int UserId, int Status)
        {
            // Sets Status on every dialog from InitialUserId to UserId. GetAllDialogsForUser turns
            // status 0 and 1 into its display strings.
            CheckConnection();
            var find =
                from tmp in db.Dialogs
                where tmp.InitialUserId == InitialUserId && tmp.UserId == UserId
                select tmp;
            foreach (var dlg in find)
            {
                dlg.Status = Status;
            }
            db.SubmitChanges();
        }
        /// <summary>
        /// Counts messages exchanged in either direction between the two users. The orderby has no
        /// effect on the count.
        /// </summary>
        public int GetMessagesCount(int MyId, int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Messages
                where (tmp.FromUserId == MyId && tmp.ToUserId == UserId) ||
                    (tmp.FromUserId == UserId && tmp.ToUserId == MyId)
                orderby tmp.DateStamp descending
                select tmp.Id;
            return find.Count();
        }
        /// <summary>
        /// Inserts the dialog as given and does not assign an Id itself.
        /// </summary>
        public void AddDialog(Dialogs dialog)
        {
            CheckConnection();
            db.Dialogs.InsertOnSubmit(dialog);
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns the dialog with this Id, or null when none exists.
        /// </summary>
        public Dialogs GetDialog(int DialogId)
        {
            CheckConnection();
            var find =
                from tmp in db.Dialogs
                where tmp.Id == DialogId
                select tmp;
            if (find == null || find.Count() == 0)
                return null;
            return find.ToList<Dialogs>()[0];
        }
        /// <summary>
        /// Returns the first dialog started by InitialUserId with UserId, or null. The pair is
        /// directional, so swapping the arguments looks up the other side's dialog.
        /// </summary>
        public Dialogs GetDialog(int InitialUserId, int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Dialogs
                where tmp.UserId == UserId && tmp.InitialUserId == InitialUserId
                select tmp;
            if (find == null || find.Count() == 0)
                return null;
            return find.ToList<Dialogs>()[0];
        }
        /// <summary>
        /// Counts dialogs whose InitialUserId is this user. GetAllDialogsForUser pages against this
        /// total.
        /// </summary>
        public int GetDialogsCount(int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Dialogs
                where tmp.InitialUserId == UserId
                select tmp.Id;
            return find.Count();
        }
        /// <summary>
        /// Returns one page of the user's dialogs joined to the partner's user name, ordered by
        /// Status ascending and then newest first. It returns null when offset reaches past the
        /// end. For example, 12 dialogs with offset 10 and count 5 give rcount 2, so the last two
        /// rows are returned.
        /// </summary>
        public List<DataSpecialDialogs> GetAllDialogsForUser(int UserId, int offset, int count)
        {
            CheckConnection();
            int countDialogs = GetDialogsCount(UserId);
            if (countDialogs - offset < 1)
                return null;
            int rcount;
            // With 12 dialogs, offset 0 and count 5, 12-0-5 is 7, which is not negative, so rcount
            // stays 5. Only a short final page gets the remainder.
            if (countDialogs - offset - count < 0)
                rcount = countDialogs - offset;
            else
                rcount = count;
            var find =
                from tmp in db.Dialogs
                join tmp2 in db.Users
                 on tmp.UserId equals tmp2.Id
                where tmp.InitialUserId == UserId
                orderby tmp.Status, tmp.DateStamp descending
                select new DataSpecialDialogs
                {
                    // Status becomes text by converting the number to a string and replacing the
                    // digits 0 and 1 with display strings. A value made only of other digits
                    // passes through as the raw number. StatusColor applies the same digit mapping
                    // to colour names.
                    Status = Convert.ToString(tmp.Status).Replace("0", "Нет новых сообщений").Replace("1", "Новые сообщения"),
                    DateStamp = tmp.DateStamp,
                    Id = tmp.Id,
                    StatusColor = Convert.ToString(tmp.Status).Replace("0", "DarkBlue").Replace("1", "Blue"),
                    UserId = tmp.UserId,
                    UserName = tmp2.UserName
                };
            return find.Skip(offset).Take(rcount).ToList<DataSpecialDialogs>();
        }

        //Messages
        public void AddMessage(Messages message)
        {
            // Inserts the message as given without assigning an Id.
            CheckConnection();
            db.Messages.InsertOnSubmit(message);
            db.SubmitChanges();
        }

        /// <summary>
        /// Counts responses across all of the user's requests. The inner join yields one row per
        /// response, so a request with three responses adds three and one with none adds nothing.
        /// </summary>
        public int GetCountResponceOnMyRequests(int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Requests
                join tmp2 in db.Responces
                on tmp.Id equals tmp2.RequestId
                where tmp.UserId == UserId
                select tmp.Id;
            return find.Count();
        }

        /// <summary>
        /// Returns the response with this Id, or null.
        /// </summary>
        public Responces GetResponce(int Id)
        {
            CheckConnection();
            var find =
                from tmp in db.Responces
                where tmp.Id == Id
                select tmp;
            if (find == null || find.Count() == 0)
                return null;
            return find.ToList<Responces>()[0];
        }
        public void AddLog(Logs logs)
        {
            CheckConnection();
            db.Logs.InsertOnSubmit(logs);
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns one more than the largest log Id, or 1 for an empty table. The count check is
        /// needed because Max over no rows has no value. For example, Ids 1, 2 and 5 give 6, since
        /// gaps are not reused.
        /// </summary>
        public int GetNextIdForLogs()
        {
            CheckConnection();
            if ((from tmp in db.Logs select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.Logs select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Applies the max-plus-one rule to chat messages. AddChatMessage calls this inside
        /// nextIdLock.
        /// </summary>
        public int GetNextIdForChatMessages()
        {
            CheckConnection();
            if ((from tmp in db.ChatMessages select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.ChatMessages select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Applies the max-plus-one rule to chat sessions. AddChatSession calls this inside
        /// nextIdLock.
        /// </summary>
        public int GetNextIdForChatSessions()
        {
            CheckConnection();
            if ((from tmp in db.ChatSessions select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.ChatSessions select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Applies the max-plus-one rule to dialogs, returning 1 when the table is empty.
        /// </summary>
        public int GetNextIdForDialogs()
        {
            CheckConnection();
            if ((from tmp in db.Dialogs select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.Dialogs select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Applies the max-plus-one rule to messages, returning 1 when the table is empty.
        /// </summary>
        public int GetNextIdForMessages()
        {
            CheckConnection();
            if ((from tmp in db.Messages select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.Messages select tmp.Id).Max() + 1;
        }

        //Responces
        public List<Responces> GetAllResponces(int UserId, int offset, int count)
        {
            // Returns one page of responses written by UserId, newest first. It returns null when
            // the user has none or offset is at or past the count. For example, 7 responses with
            // offset 5 and count 5 give rcount 2.
            CheckConnection();
            int countResponces = GetAllResponcesCount(UserId);
            if (countResponces == 0)
                return null;
            int rcount = 0;
            if (offset >= countResponces)
                return null;
            if (countResponces - offset - count < 0)
                rcount = countResponces - offset;
            else
                rcount = count;
            var find =
                from tmp in db.Responces
                where tmp.UserId == UserId
                orderby tmp.DateStamp descending
                select tmp;
            return find.Skip(offset).Take(rcount).ToList<Responces>();
        }
        /// <summary>
        /// Counts responses written by UserId. The orderby does not affect the count.
        /// </summary>
        public int GetAllResponcesCount(int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Responces
                where tmp.UserId == UserId
                orderby tmp.DateStamp descending
                select tmp;
            return find.Count();
        }
        /// <summary>
        /// Counts responses to one request. GetResponcesForRequest pages against this total.
        /// </summary>
        public int GetCountResponcesForRequest(int IdRequest)
        {
            CheckConnection();
            var find =
                from tmp in db.Responces
                where tmp.RequestId == IdRequest
                orderby tmp.DateStamp
                select tmp;
            return find.Count();
        }
        /// <summary>
        /// Pages the responses to one request oldest first, unlike GetAllResponces, which sorts
        /// newest first. It returns null when there are none or offset is past the end.
        /// </summary>
        public List<Responces> GetResponcesForRequest(int IdRequest, int offset, int count)
        {
            CheckConnection();
            int countResponces = GetCountResponcesForRequest(IdRequest);
            if (countResponces == 0)
                return null;
            int rcount = 0;
            if (offset >= countResponces)
                return null;
            if (countResponces - offset - count < 0)
                rcount = countResponces - offset;
            else
                rcount = count;
            var find =
                from tmp in db.Responces
                where tmp.RequestId == IdRequest
                orderby tmp.DateStamp
                select tmp;
            return find.Skip(offset).Take(rcount).ToList<Responces>();

        }

        //Requests
        public int GetRequestsCount(int UserId)
        {
            // Counts every request of the user whatever its Status.
            // GetAllRequestsForUserWithResponcesCount uses this total to bound its paging.
            CheckConnection();
            var find =
                from tmp in db.Requests
                where tmp.UserId == UserId
                select tmp;
            return find.Count();
        }
        /// <summary>
        /// Counts responses written by the user, with the same filter as GetAllResponcesCount.
        /// </summary>
        public int GetResponcesCount(int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Responces
                where tmp.UserId == UserId
                select tmp;
            return find.Count();
        }
        /// <summary>
        /// Returns true when at least one user has this name, as compared by the database.
        /// </summary>
        public bool IsExistUserName(string UserName)
        {
            CheckConnection();
            var find =
                from tmp in db.Users
                where tmp.UserName == UserName
                select tmp;
            if (find.Count() > 0)
                return true;
            return false;
        }
        /// <summary>
        /// Creates a user stamped with the current registration time and an Id computed under
        /// nextIdLock. It does not call IsExistUserName.
        /// </summary>
        public void AddUser(string UserName, string Password, string IP)
        {
            CheckConnection();
            Users newUser = new Users();
            newUser.UserName = UserName;
            newUser.Password = Password;
            newUser.IP = IP;
            newUser.DateRegistration = DateTime.Now;
            lock (nextIdLock)
            {
                newUser.Id = this.GetNextIdForUser();
                db.Users.InsertOnSubmit(newUser);
                db.SubmitChanges();
            }
        }
        /// <summary>
        /// Marks every session with this KeyString as not alive, which makes GetValidSession and
        /// GetActiveSessions reject it. An unknown key changes nothing.
        /// </summary>
        public void SetAliveFalse(string KeyString)
        {
            CheckConnection();
            var find =
                from tmp in db.Sessions
                where tmp.KeyString == KeyString
                select tmp;
            foreach (Sessions currSession in find)
                currSession.IsAlive = false;
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns the Id of the first user whose name and password both match in the database
        /// query, or -1 when there is none.
        /// </summary>
        public int GetLoginID(string UserName, string Password)
        {
            CheckConnection();
            var find =
                from tmp in db.Users
                where tmp.UserName == UserName &&
                    tmp.Password == Password
                select tmp.Id;
            List<int> finded = find.ToList<int>();
            if (finded.Count == 0)
                return -1;
            return finded[0];
        }
        /// <summary>
        /// Records a new alive session for the login, starting now. The caller-supplied KeyString
        /// is what GetValidSession later looks up.
        /// </summary>
        public void CreateNewSession(int LoginId, string KeyString)
        {
            CheckConnection();
            Sessions newSession = new Sessions();
            newSession.IsAlive = true;
            newSession.StartDate = DateTime.Now;
            newSession.KeyString = KeyString;
            newSession.LoginId = LoginId;
            db.Sessions.InsertOnSubmit(newSession);
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns the key of the user's most recent session only if that session is alive and not
        /// expired, otherwise null. Older sessions are never considered, even if one of them is
        /// still valid.
        /// </summary>
        public string GetActiveSessions(int LoginId)
        {
            CheckConnection();
            var find =
                from tmp in db.Sessions
                where tmp.LoginId == LoginId
                orderby tmp.StartDate
                select tmp;
            // OrderByDescending replaces the query's ascending StartDate order as the primary
            // sort, so FirstOrDefault takes the newest session.
            Sessions check = find.OrderByDescending(tmp => tmp.StartDate).FirstOrDefault();
            if (check == null)
                return null;
            if (!check.IsAlive)
                return null;
            // A session counts as expired once the date CommonFunctions.GetDateExpiried returns
            // for its StartDate is earlier than now.
            if (CommonFunctions.GetDateExpiried(check.StartDate) < DateTime.Now)
                return null;
            return check.KeyString;
        }
        /// <summary>
        /// Returns the session for this key only if it is alive and not expired. If several rows
        /// share the key, only the first one the database returns is checked.
        /// </summary>
        public Sessions GetValidSession(string KeyString)
        {
            CheckConnection();
            var find =
                from tmp in db.Sessions
                where tmp.KeyString == KeyString
                select tmp;
            Sessions check = find.FirstOrDefault();
            if (check == null)
                return null;
            if (!check.IsAlive)
                return null;
            if (CommonFunctions.GetDateExpiried(check.StartDate) < DateTime.Now)
                return null;
            return check;
        }
        /// <summary>
        /// Applies the max-plus-one rule to requests, returning 1 when the table is empty.
        /// </summary>
        public int GetNextIdForRequests()
        {
            CheckConnection();
            if ((from tmp in db.Requests select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.Requests select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Applies the max-plus-one rule to responses, returning 1 when the table is empty.
        /// </summary>
        public int GetNextIdForResponce()
        {
            CheckConnection();
            if ((from tmp in db.Responces select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.Responces select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Applies the max-plus-one rule to users. AddUser calls this inside nextIdLock.
        /// </summary>
        public int GetNextIdForUser()
        {
            CheckConnection();
            if ((from tmp in db.Users select tmp.Id).Count() == 0)
                return 1;
            return (from tmp in db.Users select tmp.Id).Max() + 1;
        }
        /// <summary>
        /// Inserts the request as given, without assigning an Id.
        /// </summary>
        public void AddRequest(Requests request)
        {
            CheckConnection();
            db.Requests.InsertOnSubmit(request);
            db.SubmitChanges();
        }
        /// <summary>
        /// Returns every request of the user with Status 0, newest first. Unlike the paged methods,
        /// it gives an empty list rather than null when nothing matches.
        /// </summary>
        public List<Requests> GetAllRequestsForUser(int UserId)
        {
            CheckConnection();
            var find =
                from tmp in db.Requests
                where tmp.UserId == UserId && tmp.Status == 0
                orderby tmp.DateStamp descending
                select tmp;
            return find.ToList<Requests>();
        }
        /// <summary>
        /// Builds a page of the user's requests, each with its response count, through raw SQL. The
        /// inner query numbers all of the user's requests by DateStamp ascending, and a left join
        /// adds per-request counts. The outer query keeps row numbers offset+1 to offset+ccount and
        /// sorts that page by Status and then row number.
        /// </summary>
        public List<DataSpecialRequest> GetAllRequestsForUserWithResponcesCount(int UserId, int offset, int count)
        {
            CheckConnection();
            int Countfinds = GetRequestsCount(UserId);
            if (Countfinds == 0)
                return null;
            if (offset >= Countfinds)
                return null;
            int ccount = 0;
            // For example, 8 requests with offset 6 and count 5 give ccount 2, so rows 7 and 8 are
            // selected.
            if (Countfinds - offset - count < 0)
                ccount = Countfinds - offset;
            else
                ccount = count;
            // ExecuteQuery fills the placeholders {0} to {3} as parameters from UserId, 0, offset
            // and ccount. Responses are counted only for requests whose Status equals {1}, which
            // is 0. Requests with any other status still appear, but ISNULL gives them a count of
            // 0.
            string sql =
                "SELECT [t4].[Id], [t4].[Message], [t4].[UserId], [t4].[DateStamp], ISNULL([t4].[value], 0) AS [ResponcesCount], [t4].[Status]\r\n" +
                "from\r\n"+
                "(\r\n"+
                "SELECT ROW_NUMBER() OVER (ORDER BY [t0].[DateStamp]) AS [ROW_NUMBER], [t0].[Id], [t0].[Message], [t0].[UserId], [t0].[DateStamp], [t3].[value], [t0].[Status]\r\n" +
                "FROM [dbo].[Requests] AS [t0]\r\n"+
                "left JOIN (\r\n    SELECT COUNT(*) AS [value], [t1].[Id]\r\n" +
                "    FROM [dbo].[Requests] AS [t1]\r\n" +
                "    INNER JOIN [dbo].[Responces] AS [t2] ON [t1].[Id] = [t2].[RequestId]\r\n" +
                "    WHERE ([t1].[UserId] = {0}) AND ([t1].[Status] = {1})\r\n"+
                "    GROUP BY [t1].[Id]\r\n"+
                "    ) AS [t3] ON [t0].[Id] = [t3].[Id]\r\n" +
                "WHERE ([t0].[UserId] = {0})\r\n"+
                ") as t4\r\n" +
                "WHERE [t4].[ROW_NUMBER] BETWEEN {2} + 1 AND {2} + {3}\r\n" +
                "ORDER BY [t4].[Status], [t4].[ROW_NUMBER]";
            // The SQL column names, including the ResponcesCount alias, have to match
            // DataSpecialRequest's members for ExecuteQuery to fill them.
            var result = db.ExecuteQuery<DataSpecialRequest>(sql, UserId, 0, offset, ccount);
            return result.ToList<DataSpecialRequest>();
        }
        /// <summary>
        /// Returns the request with this Id whatever its Status, or null.
        /// </summary>
        public Requests GetRequestWithAllStatus(int Id)
        {
            CheckConnection();
            var find =
                from tmp in db.Requests
                where tmp.Id == Id
                orderby tmp.DateStamp descending
                select tmp;
            return find.FirstOrDefault();
        }
        /// <summary>
        /// Deletes the passed entity. The data context deletes only entities it tracks, so the
        /// request should be one loaded through this manager.
        /// </summary>
        public void DeleteRequest(Requests request)
        {
            CheckConnection();
            db.Requests.DeleteOnSubmit(request);
            db.SubmitChanges();
        }
        /// <summary>
        /// Copies only Message and Status from the argument onto the stored request with the same
        /// Id. All other stored fields stay as they are.
        /// </summary>
        public void ChangeRequest(Requests request)
        {
            CheckConnection();
            var find =
                from tmp in db.Requests
                where tmp.Id == request.Id
                select tmp;
            foreach (Requests currItem in find)
            {
                currItem.Message = request.Message;
                currItem.Status = request.Status;
            }
            db.SubmitChanges();  
        }
        /// <summary>
        /// Inserts the response as given, without assigning an Id.
        /// </summary>
        public void AddReponce(Responces responce)
        {
            CheckConnection();
            db.Responces.InsertOnSubmit(responce);
            db.SubmitChanges();
        }

        /// <summary>
        /// Counts Status 0 requests not owned by MyUserId whose Message matches the search as a
        /// LIKE pattern. Spaces in the search become %, so "red car" matches any message containing
        /// "red" followed later by "car". An empty search gives the pattern %, which matches every
        /// non-null message.
        /// </summary>
        public int GetRequestAliveFindCount(int MyUserId, string request = "")
        {
            CheckConnection();
            string likePattern = "%";
            if (request != "")
                likePattern = "%" + request.Replace(" ", "%") + "%";
            string sql =
                @"SELECT COUNT(Id)
  FROM [dbo].[Requests]
  where [Status] = 0 and UserId <> {0} and [Message] like {1}";
            var find = db.ExecuteQuery<int>(sql, MyUserId, likePattern);
            // COUNT always returns exactly one row, so index 0 exists.
            return find.ToList<int>()[0];
        }

        /// <summary>
        /// Removes single quotes, forward slashes and backslashes from the search. It then pages
        /// the matching open requests of other users, oldest first, with each author's name and
        /// registration date. It returns null for an empty search or when offset reaches past the
        /// total.
        /// </summary>
        public List<DataRequestWithUserName> GetFindRequest(int MyUserId, string request, int offset, int count)
        {
            CheckConnection();
            request = request.Replace("'", "").Replace(@"/", "").Replace(@"\", "");
            // Input made only of the removed characters becomes empty at this point and yields
            // null.
            if (request == "")
                return null;
            // The total comes from GetRequestAliveFindCount with the same cleaned search, so the
            // paging bounds match the pattern built below.
            int countFind = GetRequestAliveFindCount(MyUserId, request);
            int ccount = 0;
            if ((countFind - offset) < 1)
                return null;
            if (countFind - offset - count < 0)
                ccount = countFind - offset;
            else
                ccount = count;
            string likePattern = "";
            if (request != "")
                likePattern = "%" + request.Replace(" ", "%") + "%";
            // Uses the same ROW_NUMBER paging as GetAllRequestsForUserWithResponcesCount: rows are
            // numbered by DateStamp ascending, and offset+1 to offset+ccount are kept.
            // ExecuteQuery fills {0} to {3} as parameters.
            string sql =
@"SELECT [t2].[Id], [t2].[UserName], [t2].[UserId], [t2].[Message], [t2].[DateStamp], [t2].[DateRegistration]
FROM (
    SELECT ROW_NUMBER() OVER (ORDER BY [t0].[DateStamp]) AS [ROW_NUMBER], [t0].[Id], [t1].[UserName], [t0].[UserId], [t0].[Message], [t0].[DateStamp], [t1].[DateRegistration]
    FROM [dbo].[Requests] AS [t0]
    INNER JOIN [dbo].[Users] AS [t1] ON [t0].[UserId] = [t1].[Id]
    WHERE ([t0].[UserId] <> {0}) AND ([t0].[Status] = 0) AND ([t0].[Message] LIKE {1})
    ) AS [t2]
WHERE [t2].[ROW_NUMBER] BETWEEN {2} + 1 AND {2} + {3}
ORDER BY [t2].[ROW_NUMBER]"; //Native  sql   
            var find = db.ExecuteQuery<DataRequestWithUserName>(sql, MyUserId, likePattern, offset, ccount);
            return find.ToList<DataRequestWithUserName>();
        }

        /// <summary>
        /// Returns CountRequests consecutive open requests from other users, starting at a random
        /// position, with each author's name. It returns all of them when there are no more than
        /// CountRequests, and null when there are none.
        /// </summary>
        public List<DataRequestWithUserName> GetRandomRequestsWithUserName(int MyUserId, int CountRequests)
        {
            CheckConnection();
            int CountFind = GetRequestAliveFindCount(MyUserId, "");
            if (CountFind == 0)
                return null;
            var find =
                from tmp in db.Requests
                join tmp2 in db.Users
                on tmp.UserId equals tmp2.Id
                where tmp.UserId != MyUserId && tmp.Status == 0
                select new DataRequestWithUserName
                {
                    Id = tmp.Id,
                    UserId = tmp.UserId,
                    Message = tmp.Message,
                    DateStamp = tmp.DateStamp,
                    UserName = tmp2.UserName,
                    DateRegistration = tmp2.DateRegistration
                };
            if (CountFind <= CountRequests)
                return find.ToList<DataRequestWithUserName>();
            Random rndm = new Random();
            // Random.Next(CountFind - CountRequests) picks a start from 0 to
            // CountFind-CountRequests-1. For example, with 10 matches and 3 wanted, the start is 0
            // to 6, so the window always holds 3 rows.
            int RCount = rndm.Next(CountFind - CountRequests);
            return find.Skip(RCount).Take(CountRequests).ToList<DataRequestWithUserName>();
        }
        /// <summary>
        /// Takes the same random window as GetRandomRequestsWithUserName, but over plain Requests
        /// entities without the user join. It is never null: with nothing available, it returns an
        /// empty list.
        /// </summary>
        public List<Requests> GetRandomRequests(int MyUserId, int CountRequests)
        {
            CheckConnection();
            var finds =
                from tmp in db.Requests
                where tmp.UserId != MyUserId && tmp.Status == 0
                select tmp;
            int CountFind = finds.Count();
            if (CountFind <= CountRequests)
                return finds.ToList<Requests>();
            Random rndm = new Random();
            int RCount = rndm.Next(CountFind - CountRequests);
            return finds.Skip(RCount).Take(CountRequests).ToList<Requests>();
        }
        /// <summary>
        /// Returns true when MyUserId has already written at least one response to RequestId.
        /// </summary>
        public bool IsResponced(int MyUserId, int RequestId)
        {
            CheckConnection();
            var find =
                from tmp in db.Responces
                where tmp.RequestId == RequestId && tmp.UserId == MyUserId
                select tmp.Id;
            if (find.Count() > 0)
                return true;
            return false;
        }
    }
}
