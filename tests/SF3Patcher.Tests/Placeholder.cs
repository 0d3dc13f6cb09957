namespace SF3Patcher.Tests
{
    public class Placeholder { [Xunit.Fact] public void Builds() { } }
}
