using FenvoVik;
using Xunit;

namespace Tests
{
    public class CustomUriTests
    {
        [Fact]
        public void SplitsHostPortDirAndFile()
        {
            var r = new Request();
            r.Headers["host"] = "modulo:8080";
            r.Headers["url"] = "/www/Index.html?x=1";
            r.Data = "a=1";
            var u = new CustomUri(r);
            Assert.Equal("modulo", u.Host);
            Assert.Equal("8080", u.Port);
            Assert.Equal("Index.html", u.File);
            Assert.Equal("www", u.Dir);
            Assert.Equal("a=1", u.RequestContent);
        }
    }
}
