// Stand-in for Google.Apis.Plus.v1 (PlusService, People.Get("me"), Data.Person): only the members Talremex/Cloud/Cloud.Storage.cs calls.
// The Google+ profile service is not rebuilt: the signed-in account's address is taken from %RENVAVIK_GOOGLE_ACCOUNT%,
// and with none set the person has no e-mail addresses.
using System;
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Plus.v1.Data
{
    public class Person
    {
        public class EmailsData
        {
            public string Type { get; set; }
            public string Value { get; set; }
        }

        public string Id { get; set; }
        public IList<EmailsData> Emails { get; set; }
    }
}

namespace Google.Apis.Plus.v1
{
    public class PlusService
    {
        public static class Scope
        {
            public const string PlusLogin = "https://www.googleapis.com/auth/plus.login";
            public const string UserinfoEmail = "https://www.googleapis.com/auth/userinfo.email";
            public const string UserinfoProfile = "https://www.googleapis.com/auth/userinfo.profile";
        }

        public PeopleResource People { get; private set; }

        public PlusService(BaseClientService.Initializer initializer)
        {
            People = new PeopleResource();
        }
    }

    public class PeopleResource
    {
        public GetRequest Get(string userId)
        {
            return new GetRequest(userId);
        }

        public class GetRequest
        {
            private readonly string userId;

            internal GetRequest(string userId)
            {
                this.userId = userId;
            }

            public Data.Person Execute()
            {
                var person = new Data.Person { Id = userId, Emails = new List<Data.Person.EmailsData>() };
                string account = Environment.GetEnvironmentVariable("RENVAVIK_GOOGLE_ACCOUNT");
                if (!string.IsNullOrEmpty(account))
                    person.Emails.Add(new Data.Person.EmailsData { Type = "account", Value = account });
                return person;
            }
        }
    }
}
