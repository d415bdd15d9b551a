/*
 * Tests DatabaseManager against a database file built fresh for each test, checking the results
 * its queries return. They cover news, users and login, sessions, anonymous chat pairing, chat
 * messages, requests, responses, dialogs, messages and logs. Each test adds rows through the
 * manager's own Add methods, with ids taken from the matching GetNextId call. The tests then
 * assert ordering, paging, filtering, and the null these queries return when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Core.Tests
{
    public class DatabaseManagerTests
    {
        /// <summary>
        /// Kept so a test can open its own MFDBDataContext or DatabaseManager on the same database
        /// file.
        /// </summary>
        private readonly string connectionString;
        private readonly DatabaseManager db;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own empty
        /// database.
        /// </summary>
        public DatabaseManagerTests()
        {
            // GetTempFileName creates an empty file; Create deletes it and builds the schema at
            // that path.
            connectionString = TestDatabase.Create(Path.GetTempFileName());
            db = new DatabaseManager(connectionString);
        }

        /// <summary>
        /// Uses a fixed password and returns the user's id by logging in with it.
        /// </summary>
        private int AddUser(string name)
        {
            db.AddUser(name, "pw", "127.0.0.1");
            return db.GetLoginID(name, "pw");
        }

        /// <summary>
        /// Backdates DateStamp by minutesAgo so tests that sort by date get a known order; a larger
        /// value means an older request.
        /// </summary>
        private Requests AddRequest(int userId, string message, int minutesAgo = 0)
        {
            var request = new Requests { Id = db.GetNextIdForRequests(), UserId = userId, Message = message, DateStamp = DateTime.Now.AddMinutes(-minutesAgo) };
            db.AddRequest(request);
            return request;
        }

        [Fact]
        public void NewsAreNewestFirstForOneRegionAndAtMostTheCount()
        {
            db.AddNews(new News { Region = 1, DateStamp = DateTime.Now.AddHours(-1), Message = "old" });
            db.AddNews(new News { Region = 1, DateStamp = DateTime.Now, Message = "new" });
            db.AddNews(new News { Region = 2, DateStamp = DateTime.Now, Message = "other" });

            // GetNews returns newest first, keeps only region 1 and stops at the count, so a count
            // of 1 returns just "new".
            Assert.Equal(new[] { "new", "old" }, db.GetNews(5, 1).Select(n => n.Message));
            Assert.Equal(new[] { "new" }, db.GetNews(1, 1).Select(n => n.Message));
            // No match for the region and a count of zero both give null, not an empty list.
            Assert.Null(db.GetNews(5, 3));
            Assert.Null(db.GetNews(0, 1));
        }

        [Fact]
        public void UsersLogIn()
        {
            int id = AddUser("ann");

            Assert.True(db.IsExistUserName("ann"));
            Assert.False(db.IsExistUserName("bob"));
            Assert.Equal(-1, db.GetLoginID("ann", "wrong"));
            Assert.Equal("ann", db.GetUser(id).UserName);
            // Ids are consecutive, so id + 1 is not a user until bob is added and gets exactly
            // that id.
            Assert.Null(db.GetUser(id + 1));
            Assert.Equal(id + 1, AddUser("bob"));
        }

        [Fact]
        public void SessionsLiveUntilDestroyedOrADayOld()
        {
            db.CreateNewSession(7, "token");
            Assert.Equal("token", db.GetActiveSessions(7));
            Assert.Equal(7, db.GetValidSession("token").LoginId);
            Assert.Null(db.GetValidSession("unknown"));

            // A destroyed session is no longer active and no longer valid.
            db.SetAliveFalse("token");
            Assert.Null(db.GetActiveSessions(7));
            Assert.Null(db.GetValidSession("token"));

            using (var context = new MFDBDataContext(connectionString))
            {
                // Written through the data context so StartDate can be a day and a minute old,
                // which CreateNewSession does not allow.
                context.Sessions.InsertOnSubmit(new Sessions { LoginId = 8, KeyString = "old", StartDate = DateTime.Now.AddDays(-1).AddMinutes(-1), IsAlive = true });
                context.SubmitChanges();
            }
            Assert.Null(db.GetActiveSessions(8));
            Assert.Null(db.GetValidSession("old"));
            // A session expires one day after its start.
            Assert.Equal(DateTime.Now.Date.AddDays(1), CommonFunctions.GetDateExpiried(DateTime.Now.Date));
        }

        [Fact]
        public void ChatSessionsFindAStranger()
        {
            int mine = db.AddChatSession(new ChatSessions { KeyString = "a", DateStamp = DateTime.Now });
            // With no other session present, no partner is found; a session is never paired with
            // itself.
            Assert.Null(db.GetRandomChatSession(mine));
            int other = db.AddChatSession(new ChatSessions { KeyString = "b", DateStamp = DateTime.Now });
            int stale = db.AddChatSession(new ChatSessions { KeyString = "c", DateStamp = DateTime.Now.AddMinutes(-2) });

            // The stale session, two minutes old, is not offered, so the pick is other.
            Assert.Equal(other, db.GetRandomChatSession(mine).Id);
            Assert.Equal(other, db.GetChatSessionByToken("b"));
            Assert.Equal(-1, db.GetChatSessionByToken("x"));
            Assert.Equal("c", db.GetChatSessionById(stale).KeyString);
            Assert.Null(db.GetChatSessionById("x"));
            // CheckMySession gives null until the session has a guest.
            Assert.Null(db.CheckMySession(mine));
            Assert.Null(db.CheckMySession(99));
            Assert.Null(db.CheckMySession("x"));

            // A session whose status is set to false stops being a candidate.
            db.UpdateChatSessionStatus(other, false);
            Assert.Null(db.GetRandomChatSession(mine));
            // Updating the stale session makes it a candidate again, since it is picked next.
            db.UpdateChatSession(stale);
            Assert.Equal(stale, db.GetRandomChatSession(mine).Id);

            // Pairs mine with stale; after that, mine is found by its token with GuestChatId set,
            // and stale finds no partner.
            db.UpdateChatSession(new ChatSessions { Id = mine, GuestChatId = stale, Status = true });
            Assert.Equal(stale, db.CheckMySession("a").GuestChatId);
            Assert.Equal(stale, db.GetChatSessionById("a").GuestChatId);
            Assert.Null(db.GetRandomChatSession(stale));

            // Eight tasks, each with its own DatabaseManager, add ten sessions each; LongRunning
            // gives every task its own thread so the inserts overlap.
            Task<List<int>>[] adding = Enumerable.Range(0, 8).Select(i => Task.Factory.StartNew(() =>
            {
                var manager = new DatabaseManager(connectionString);
                return Enumerable.Range(0, 10).Select(j => manager.AddChatSession(new ChatSessions { KeyString = "p" + i, DateStamp = DateTime.Now })).ToList();
            }, TaskCreationOptions.LongRunning)).ToArray();
            // All 80 returned ids must differ, so ids stay unique under concurrent inserts.
            Assert.Equal(80, adding.SelectMany(task => task.Result).Distinct().Count());
        }

        [Fact]
        public void ChatEndsTwentySecondsAfterItsLastTouch()
        {
            // Ten seconds since the last touch is still live; 21 seconds is ended.
            Assert.False(CommonFunctions.IsChatEndedByTime(DateTime.Now.AddSeconds(-10)));
            Assert.True(CommonFunctions.IsChatEndedByTime(DateTime.Now.AddSeconds(-21)));
        }

        [Fact]
        public void ChatMessagesOfBothSessionsAfterAnId()
        {
            int first = db.AddChatMessage(new ChatMessages { ChatSessionId = 1, Message = "hi" });
            db.AddChatMessage(new ChatMessages { ChatSessionId = 2, Message = "hello" });
            db.AddChatMessage(new ChatMessages { ChatSessionId = 3, Message = "elsewhere" });

            // Returns messages of both sessions with ids above the given one in insertion order,
            // and leaves out session 3.
            Assert.Equal(new[] { "hi", "hello" }, db.GetChatMessages(1, 2, 0).Select(m => m.Message));
            // With the first message's id as the floor, only the later "hello" remains, even with
            // the session ids swapped.
            Assert.Equal(new[] { "hello" }, db.GetChatMessages(2, 1, first).Select(m => m.Message));
        }

        [Fact]
        public void RequestsAreChangedDeletedAndListed()
        {
            int ann = AddUser("ann");
            Requests request = AddRequest(ann, "need a bike", 2);
            AddRequest(ann, "need a car", 1);

            // Status 1 closes the request: GetRequestWithAllStatus still finds it, but
            // GetAllRequestsForUser lists only the open "need a car".
            db.ChangeRequest(new Requests { Id = request.Id, Message = "need a red bike", Status = 1 });
            Assert.Equal("need a red bike", db.GetRequestWithAllStatus(request.Id).Message);
            Assert.Equal(new[] { "need a car" }, db.GetAllRequestsForUser(ann).Select(r => r.Message));

            db.DeleteRequest(db.GetRequestWithAllStatus(request.Id));
            Assert.Null(db.GetRequestWithAllStatus(request.Id));
            // After the delete, only "need a car" is left.
            Assert.Equal(1, db.GetRequestsCount(ann));
        }

        [Fact]
        public void RequestsWithResponcesCountArePaged()
        {
            int ann = AddUser("ann");
            Requests first = AddRequest(ann, "first", 3);
            AddRequest(ann, "second", 2);
            AddRequest(ann, "third", 1);
            db.AddReponce(new Responces { Id = db.GetNextIdForResponce(), RequestId = first.Id, UserId = 9, DateStamp = DateTime.Now, Message = "r" });

            // Skip 0, take 2, oldest first; only "first" has a response, so the counts are 1 and
            // 0.
            var page = db.GetAllRequestsForUserWithResponcesCount(ann, 0, 2);
            Assert.Equal(new[] { "first", "second" }, page.Select(r => r.Message));
            Assert.Equal(new[] { 1, 0 }, page.Select(r => r.ResponcesCount));
            Assert.Equal(new[] { "third" }, db.GetAllRequestsForUserWithResponcesCount(ann, 2, 2).Select(r => r.Message));
            // Skipping past all three requests, or asking for a user with none, gives null.
            Assert.Null(db.GetAllRequestsForUserWithResponcesCount(ann, 3, 2));
            Assert.Null(db.GetAllRequestsForUserWithResponcesCount(ann + 1, 0, 2));
        }

        [Fact]
        public void RequestsOfOthersAreFound()
        {
            int ann = AddUser("ann");
            int bob = AddUser("bob");
            // Before anyone has a request, the random query gives null.
            Assert.Null(db.GetRandomRequestsWithUserName(ann, 5));
            AddRequest(ann, "my bike");
            AddRequest(bob, "a red bike", 3);
            AddRequest(bob, "a blue bike", 2);
            AddRequest(bob, "a car", 1);
            // The request is added and then closed, so only bob's three open requests count for
            // ann.
            db.ChangeRequest(new Requests { Id = AddRequest(bob, "a closed bike").Id, Message = "a closed bike", Status = 1 });

            // Ann's own request and the closed one are left out, giving 3.
            Assert.Equal(3, db.GetRequestAliveFindCount(ann));
            // "a bike" matches the red and the blue bike but not "a car", giving 2.
            Assert.Equal(2, db.GetRequestAliveFindCount(ann, "a bike"));
            // Skip 1 of the matches in oldest-first order, leaving "a blue bike", with the owner's
            // name filled in.
            var page = db.GetFindRequest(ann, "a bike", 1, 5);
            Assert.Equal(new[] { "a blue bike" }, page.Select(r => r.Message));
            Assert.Equal("bob", page[0].UserName);
            Assert.Null(db.GetFindRequest(ann, "a bike", 2, 5));
            // A query of a quote and a slash gives null rather than an error.
            Assert.Null(db.GetFindRequest(ann, "'/", 0, 5));

            // Asking for 5 returns only the 3 that exist; asking for 2 gives two distinct
            // requests.
            Assert.Equal(3, db.GetRandomRequestsWithUserName(ann, 5).Count);
            var two = db.GetRandomRequestsWithUserName(ann, 2);
            Assert.Equal(2, two.Select(r => r.Id).Distinct().Count());
            Assert.All(two, r => Assert.Equal("bob", r.UserName));
            Assert.Equal(2, db.GetRandomRequests(ann, 2).Count);
            // Bob sees only ann's single open request.
            Assert.Equal(new[] { "my bike" }, db.GetRandomRequests(bob, 2).Select(r => r.Message));
        }

        [Fact]
        public void ResponcesAreCountedAndPaged()
        {
            int ann = AddUser("ann");
            Requests request = AddRequest(ann, "bike");
            // Each response is i minutes later, so r0 is the oldest.
            for (int i = 0; i < 3; i++)
                db.AddReponce(new Responces { Id = db.GetNextIdForResponce(), RequestId = request.Id, UserId = 5, DateStamp = DateTime.Now.AddMinutes(i), Message = "r" + i });

            // Response ids start at 1, so id 2 is r1; id 4 does not exist.
            Assert.Equal("r1", db.GetResponce(2).Message);
            Assert.Null(db.GetResponce(4));
            Assert.Equal(3, db.GetCountResponcesForRequest(request.Id));
            // Skip 1 in oldest-first order gives r1 and r2; skip 3 gives null.
            Assert.Equal(new[] { "r1", "r2" }, db.GetResponcesForRequest(request.Id, 1, 5).Select(r => r.Message));
            Assert.Null(db.GetResponcesForRequest(request.Id, 3, 5));
            Assert.Equal(3, db.GetAllResponcesCount(5));
            Assert.Equal(3, db.GetResponcesCount(5));
            // GetAllResponces lists the responder's responses newest first: skip 0, take 2 gives
            // r2 and r1.
            Assert.Equal(new[] { "r2", "r1" }, db.GetAllResponces(5, 0, 2).Select(r => r.Message));
            Assert.Null(db.GetAllResponces(6, 0, 2));
            // Counts responses to any of ann's requests, here 3.
            Assert.Equal(3, db.GetCountResponceOnMyRequests(ann));
            // True only for the user who responded.
            Assert.True(db.IsResponced(5, request.Id));
            Assert.False(db.IsResponced(ann, request.Id));
        }

        [Fact]
        public void DialogsAndMessages()
        {
            int ann = AddUser("ann");
            int bob = AddUser("bob");
            int cid = AddUser("cid");
            db.AddDialog(new Dialogs { Id = db.GetNextIdForDialogs(), InitialUserId = ann, UserId = bob, Status = 1, DateStamp = DateTime.Now.AddMinutes(-1) });
            db.AddDialog(new Dialogs { Id = db.GetNextIdForDialogs(), InitialUserId = ann, UserId = cid, Status = 1, DateStamp = DateTime.Now });

            // Sets the ann–bob dialog to status 0, leaving ann–cid at 1.
            db.ChangeDialogsStatus(ann, bob, 0);
            Assert.Equal(0, db.GetDialog(ann, bob).Status);
            Assert.Equal(cid, db.GetDialog(2).UserId);
            // The lookup takes the initiating user first, so the reversed pair finds nothing.
            Assert.Null(db.GetDialog(bob, ann));
            Assert.Equal(2, db.GetDialogsCount(ann));

            var dialogs = db.GetAllDialogsForUser(ann, 0, 5);
            // Dialogs come oldest first, with the partner's name.
            Assert.Equal(new[] { "bob", "cid" }, dialogs.Select(d => d.UserName));
            // Status 0 reads "no new messages" (Нет новых сообщений) in DarkBlue, status 1 reads
            // "new messages" (Новые сообщения) in Blue.
            Assert.Equal(new[] { "Нет новых сообщений", "Новые сообщения" }, dialogs.Select(d => d.Status));
            Assert.Equal(new[] { "DarkBlue", "Blue" }, dialogs.Select(d => d.StatusColor));
            Assert.Equal(new[] { "cid" }, db.GetAllDialogsForUser(ann, 1, 5).Select(d => d.UserName));
            Assert.Null(db.GetAllDialogsForUser(ann, 2, 5));

            db.AddMessage(new Messages { Id = db.GetNextIdForMessages(), FromUserId = ann, ToUserId = bob, DateStamp = DateTime.Now, Message = "hi" });
            db.AddMessage(new Messages { Id = db.GetNextIdForMessages(), FromUserId = bob, ToUserId = ann, DateStamp = DateTime.Now, Message = "hey" });
            db.AddMessage(new Messages { Id = db.GetNextIdForMessages(), FromUserId = ann, ToUserId = cid, DateStamp = DateTime.Now, Message = "yo" });
            // Counts messages in both directions between bob and ann, but not ann's message to
            // cid.
            Assert.Equal(2, db.GetMessagesCount(bob, ann));
        }

        [Fact]
        public void LogsGetTheNextId()
        {
            // With no logs, the next id is 1; after one log it is 2.
            Assert.Equal(1, db.GetNextIdForLogs());
            db.AddLog(new Logs { Id = db.GetNextIdForLogs(), Message = "started" });
            Assert.Equal(2, db.GetNextIdForLogs());
        }
    }
}
