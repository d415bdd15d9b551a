/*
 * Seeds the database once, then acts as a client. It logs ann in and prints her token's expiry,
 * the latest news and the requests that match "bike". It then opens two chats that find each other
 * and exchange a message.
 */
using System;
using System.ServiceModel;
using Core;
using RRClient.ServiceReference1;

namespace Example
{
    /// <summary>Calls the running CoreService as the client does, through ChannelFactory&lt;ICoreService&gt;.</summary>
    public static class Program
    {
        public static void Main()
        {
            // The data's owner puts a user, news and a request of another user into the database.
            DatabaseManager db = new DatabaseManager();
            // Seeding is skipped when ann already exists, so a second run adds no duplicate users,
            // news or requests.
            if (!db.IsExistUserName("ann"))
            {
                db.AddUser("ann", "secret", "127.0.0.1");
                db.AddUser("bob", "secret", "127.0.0.1");
                db.AddNews(new News { Region = 1, DateStamp = DateTime.Now, Message = "The service is up." });
                // Requests.Id is not database generated, so the next free Id is fetched first; bob
                // is the request's author.
                db.AddRequest(new Requests { Id = db.GetNextIdForRequests(), UserId = db.GetLoginID("bob", "secret"), Message = "I need a bike", DateStamp = DateTime.Now });
            }
            db.Dispose();

            // "CoreService" names a client endpoint in the config file.
            ChannelFactory<ICoreService> factory = new ChannelFactory<ICoreService>("CoreService");
            ICoreService service = factory.CreateChannel();

            string token = service.GetToken("ann", "secret", "");
            Console.WriteLine("Token: " + token + ", expires " + service.GetTokenExpiried(token));
            foreach (News news in service.GetLastNews())
                Console.WriteLine("News: " + news.DateStamp + " " + news.Message);
            // FindRequest answers null for an invalid token, hence the empty fallback.
            foreach (DataRequestWithUserName request in service.FindRequest(token, "bike", 0, 10) ?? new DataRequestWithUserName[0])
                Console.WriteLine("Request of " + request.UserName + ": " + request.Message);

            string first = service.CreateChat("");
            Console.WriteLine("First chat finds a stranger: " + service.FindOrExistStranger(first));
            string second = service.CreateChat("");
            // When no other chat is waiting, the first call prints False and this one True,
            // pairing the two.
            Console.WriteLine("Second chat finds a stranger: " + service.FindOrExistStranger(second));
            service.AddChatMessage(first, "Hello, stranger!");
            foreach (ChatMessages message in service.GetChatMessages(second, 0))
                Console.WriteLine("Second chat reads: " + message.Message);
            Console.WriteLine("Stranger still there: " + service.UpdateChatSession(second, true));
            factory.Close();
        }
    }
}
