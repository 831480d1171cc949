namespace System.Runtime.CompilerServices
{
    // net48 에는 없어서 init 접근자를 쓰려면 직접 선언해야 한다.
    internal static class IsExternalInit
    {
    }
}
