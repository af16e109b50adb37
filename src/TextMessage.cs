/*
 * Plain data holder for one chat line, combining the fields of a chat packet with local display
 * data such as the text color and a clear flag.
 */
using System;
using System.Drawing;

public class TextMessage
{
    public short Number { get; set; }
    public string Nickname { get; set; }
    public string Message { get; set; }
    public bool IsSystemMessage { get; set; }
    
    public string Ip { get; set; }
    public DateTime Time { get; set; }
    public string TimeString { get; set; }
    
    public Color TextColor { get; set; }
    public bool ClearFlag { get; set; }
}
