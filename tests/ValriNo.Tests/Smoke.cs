using Xunit;
namespace ValriNo.Tests { public class SmokeTests { [Fact] public void T() { Assert.True(true); } } }
