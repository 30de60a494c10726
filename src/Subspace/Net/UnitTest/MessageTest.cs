namespace Subspace.Net.UnitTest
{
    class MessageTest
    {
    }
}
