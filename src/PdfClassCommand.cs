namespace renraNor
{
    /// <summary>
    /// PDF 수업 명령 코드. 명령은 byte 로 오가므로 값을 바꾸면 안 된다.
    /// </summary>
    internal enum PdfClassCommand : byte
    {
        Open = 131,
        Close = 132,
        Focus = 133,
        Heartbeat = 134
    }
}
