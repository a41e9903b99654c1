using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Talremex.Tests
{
    public class AggregatorTests
    {
        static string RunGba(params string[] args)
        {
            var main = Assembly.Load("gba").EntryPoint;
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { main.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void WithoutAKnownOptionGbaPrintsItsUsageAndStartsNothing()
        {
            string noArgs = RunGba();
            Assert.Contains("Renvavik Financial Aggregator Usage", noArgs);
            Assert.DoesNotContain("Renvavik Aggregator running", noArgs);

            string unknown = RunGba("-help", "-devID:me@example.com");
            Assert.Contains("Renvavik Financial Aggregator Usage", unknown);
            Assert.DoesNotContain("Renvavik Aggregator running", unknown);
        }
    }
}
