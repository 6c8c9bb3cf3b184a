using System;
using System.Collections.Generic;
using Solmero.Core;
using Xunit;

namespace FotoFly.PhotoBackup.Tests
{
    public class ConsoleArgsTests
    {
        // Init fills a static dictionary, so this is the only test that calls it
        [Fact]
        public void InitReadsEveryFormAndReadFindsTheFirstGivenName()
        {
            // Covers "-n:v", "--n=v", "/n" with the value in the next argument, bare switches,
            // quotes and a repeated name.
            ConsoleArgs.Init(new[] { "-Name:value", "--port=8080", "/mode", "fast", "-verbose",
                "-quoted:\"a b\"", "-name:second", "-path:C:\\Photos\\2010", "-last" });

            // Names match case-insensitively and the first occurrence wins over "-name:second".
            Assert.Equal("value", ConsoleArgs.Read<string>("name"));
            Assert.Equal(8080, ConsoleArgs.Read<int>("PORT"));
            Assert.Equal("fast", ConsoleArgs.Read<string>("mode"));
            Assert.True(ConsoleArgs.Read<bool>("verbose"));
            Assert.True(ConsoleArgs.Read<bool>("last"));
            Assert.Equal("a b", ConsoleArgs.Read<string>("quoted"));
            Assert.Equal("C:\\Photos\\2010", ConsoleArgs.Read<string>("path"));

            // The first listed name that was given wins; "m" is absent.
            Assert.Equal("fast", ConsoleArgs.Read<string>(new List<string> { "m", "mode", "name" }));
            Assert.Equal(8080, ConsoleArgs.Read<int>(new List<string> { "port", "p" }));
            Assert.True(ConsoleArgs.Read<bool>(new List<string> { "verbose", "v" }));

            Assert.True(ConsoleArgs.Contains("Mode"));
            Assert.False(ConsoleArgs.Contains("fast"));
            // A missing name reads as empty unless required, which throws naming it.
            Assert.Equal(String.Empty, ConsoleArgs.Read<string>("missing"));
            Exception ex = Assert.Throws<Exception>(() => ConsoleArgs.Read<string>("missing", true));
            Assert.Contains("missing", ex.Message);
        }
    }
}
