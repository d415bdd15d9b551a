/*
 * Serves the client's WCF calls in three groups. Login tokens are backed by Sessions rows, and
 * anonymous chats pair two ChatSessions rows through GuestChatId. The rest look up news, requests,
 * versions and update files. Each call gets a fresh instance whose DatabaseManager is disposed
 * after the call, so state between calls lives only in the database and the config.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using RRClient.ServiceReference1;

namespace Core
{
    /// <summary>
    /// The service that the client calls through ICoreService. It works through a DatabaseManager on the
    /// connection string MFDB and reads its other settings from appSettings.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class CoreService : ICoreService, IDisposable
    {
        /// <summary>
        /// One DatabaseManager per call; it is released in Dispose, which
        /// CoreServiceInstances.ReleaseInstance calls.
        /// </summary>
        private readonly DatabaseManager db = new DatabaseManager();

        public string GetToken(string userName, string password, string special)
        {
            // -1 marks a wrong name or password.
            int loginId = db.GetLoginID(userName, password);
            if (loginId == -1)
                return null;
            // An active session's token is handed back again, so logging in twice gives the same
            // token until DestroyToken. A new Guid session is created only when there is none.
            string token = db.GetActiveSessions(loginId);
            if (token == null)
            {
                token = Guid.NewGuid().ToString();
                db.CreateNewSession(loginId, token);
            }
            return token;
        }

        public DateTime? GetTokenExpiried(string token)
        {
            Sessions session = db.GetValidSession(token);
            if (session == null)
                return null;
            // null for an unknown or invalid token; otherwise the expiry derived from StartDate,
            // which the tests expect about one day later.
            return CommonFunctions.GetDateExpiried(session.StartDate);
        }

        public bool DestroyToken(string token)
        {
            if (db.GetValidSession(token) == null)
                return false;
            db.SetAliveFalse(token);
            return true;
        }

        public string CreateChat(string special)
        {
            // Chats need no login. The new session keeps GuestChatId 0 and Status false until it
            // is paired and updated, and its Guid KeyString is the chat token.
            ChatSessions chatSession = new ChatSessions();
            chatSession.KeyString = Guid.NewGuid().ToString();
            chatSession.DateStamp = DateTime.Now;
            db.AddChatSession(chatSession);
            return chatSession.KeyString;
        }

        public bool AddChatMessage(string token, string message)
        {
            int chatSessionId = db.GetChatSessionByToken(token);
            if (chatSessionId == -1)
                return false;
            ChatMessages chatMessage = new ChatMessages();
            chatMessage.ChatSessionId = chatSessionId;
            chatMessage.Message = message;
            db.AddChatMessage(chatMessage);
            return true;
        }

        /// <summary>
        /// Returns true once paired. Pairing writes each Id into the other's GuestChatId and saves
        /// both, so the partner's next call stops at the check below. Example: chat 7 calls alone
        /// and gets false; chat 9 then finds 7, both are linked (7 to 9, 9 to 7), and 7's next call
        /// returns true.
        /// </summary>
        public bool FindOrExistStranger(string token)
        {
            ChatSessions mySession = db.GetChatSessionById(token);
            if (mySession == null)
                return false;
            if (mySession.GuestChatId != 0)
                return true;
            ChatSessions stranger = db.GetRandomChatSession(mySession.Id);
            if (stranger == null)
            {
                db.UpdateChatSession(mySession.Id);
                return false;
            }
            mySession.GuestChatId = stranger.Id;
            stranger.GuestChatId = mySession.Id;
            db.UpdateChatSession(mySession);
            db.UpdateChatSession(stranger);
            return true;
        }

        /// <summary>
        /// Saves the caller's Status first, then reports on the partner. It returns -1 for an
        /// unknown token and 0 when there is no partner session, its Status is false or its chat
        /// ended by time; otherwise it returns 1. Example: after the second chat sends false, the
        /// first chat's call returns 0.
        /// </summary>
        public int UpdateChatSession(string token, bool IsConnected)
        {
            ChatSessions mySession = db.GetChatSessionById(token);
            if (mySession == null)
                return -1;
            mySession.Status = IsConnected;
            db.UpdateChatSession(mySession);
            ChatSessions stranger = db.GetChatSessionById(mySession.GuestChatId);
            if (stranger == null || !stranger.Status || CommonFunctions.IsChatEndedByTime(stranger.DateStamp))
                return 0;
            return 1;
        }

        public ChatMessages[] GetChatMessages(string token, int afterId)
        {
            ChatSessions mySession = db.GetChatSessionById(token);
            if (mySession == null)
                return null;
            // The client passes the Id of the last message it holds as afterId. Messages of both
            // paired sessions come back, as the tests show.
            return db.GetChatMessages(mySession.Id, mySession.GuestChatId, afterId).ToArray();
        }

        public int[] GetChatIds(string token)
        {
            ChatSessions mySession = db.GetChatSessionById(token);
            if (mySession == null)
                return null;
            // Own Id first, partner second, so the partner's array is this one reversed.
            return new[] { mySession.Id, mySession.GuestChatId };
        }

        public News[] GetLastNews()
        {
            // NewsCount and NewsRegion come from appSettings; a missing or non-numeric value makes
            // the call fail in IntSetting.
            return ToArray(db.GetNews(IntSetting("NewsCount"), IntSetting("NewsRegion")));
        }

        public DataRequestWithUserName[] FindRequest(string token, string request, int offset, int count)
        {
            Sessions session = db.GetValidSession(token);
            if (session == null)
                return null;
            // The session's LoginId, not the token, identifies the caller to the search; offset
            // and count page the results.
            return ToArray(db.GetFindRequest(session.LoginId, request, offset, count));
        }

        public DataRequestWithUserName[] GetRandomRequests(string token, int count)
        {
            Sessions session = db.GetValidSession(token);
            if (session == null)
                return null;
            return ToArray(db.GetRandomRequestsWithUserName(session.LoginId, count));
        }

        public string GetCurrentVersion()
        {
            return ConfigurationManager.AppSettings["CurrentVersion"];
        }

        public int GetClientCurrentVersion()
        {
            return IntSetting("ClientCurrentVersion");
        }

        public int GetAutoupdaterCurrentVersion()
        {
            return IntSetting("AutoupdaterCurrentVersion");
        }

        public string[] GetFilesForDownload()
        {
            return Directory.GetFiles(UpdateFolder).Select(Path.GetFileName).ToArray();
        }

        public byte[] GetUpdatedFile(string FileName)
        {
            // GetFileName drops any directory part, so only files directly in UpdateFolder are
            // read; "../x" reads "x" there.
            return File.ReadAllBytes(Path.Combine(UpdateFolder, Path.GetFileName(FileName)));
        }

        public void Dispose()
        {
            db.Dispose();
        }

        private static string UpdateFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["UpdateFolder"]); }
        }

        private static int IntSetting(string name)
        {
            return int.Parse(ConfigurationManager.AppSettings[name]);
        }

        private static T[] ToArray<T>(List<T> list)
        {
            // A null list stays null, so the client can tell it apart from an empty result.
            return list == null ? null : list.ToArray();
        }
    }
}
