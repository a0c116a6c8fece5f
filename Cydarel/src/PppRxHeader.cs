/*
 * Parses an HTTP-style header incrementally from byte chunks and can rebuild it as bytes. Parse
 * feeds each byte, as a char, through a phase machine. After each CR and LF pair, NextPhase uses
 * the next char to decide whether a header ends, a folded value continues, or the blank line
 * closes the header. Headers are stored by lower-case key in a NameValueCollection, where a
 * repeated key keeps its last value.
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace Cydarel
{
  public class PppRxHeader
  {
    const char CR=(char)0x0d, LF=(char)0x0a, SP=(char)0x20,  COL=(char)0x3a, HT=(char)0x09;
    enum HeaderPhase {StartLineWait, StartLine, Key, ValueStart, Value, End, Ready};
    HeaderPhase headerPhase;
    private readonly NameValueCollection _headers = new NameValueCollection();
    string startLine, key, val;
    /// <summary>
    /// Set when a CR (cr) or an LF (lf) has been seen since the last line break was handled. Their
    /// order is not checked, so LF followed by CR also ends a line.
    /// </summary>
    bool cr, lf;
    public PppRxHeader()
    {
      _headers.Clear();
      headerPhase=HeaderPhase.StartLineWait;
      val = String.Empty;
      key = String.Empty;
      cr = false;
      lf = false;
    }
    HeaderPhase NextPhase(char ch)
    {
      // A line break right after a line break is the blank line that ends the header, while one
      // before the start line is skipped. A pending key is stored first.
      if (ch==CR || ch==LF)
      {
        if (headerPhase == HeaderPhase.StartLineWait)
        {
          return HeaderPhase.StartLineWait;
        }
        if (!String.IsNullOrEmpty(key))
        {
          _headers.Set(key, val);
          key = String.Empty;
          val = String.Empty;
        }
        return HeaderPhase.End;
      }
      switch (headerPhase)
      {
        case HeaderPhase.StartLineWait:
          startLine = String.Empty; // Parse appends ch
          cr = false;
          lf = false;
          return HeaderPhase.StartLine;
        case HeaderPhase.StartLine:
          key = String.Empty;
          return HeaderPhase.Key;
        // A line with no colon, or with nothing after the colon, is stored under its key with an
        // empty value.
        case HeaderPhase.Key:
        case HeaderPhase.ValueStart:
          _headers.Set(key, val);
          key = String.Empty;
          val = String.Empty;
          return HeaderPhase.Key;
        // A line starting with a space or tab continues the value: CRLF is kept in val and Parse
        // then appends the blank itself, so the stored value keeps both the line break and the
        // leading blank.
        case HeaderPhase.Value:
          if (ch==SP || ch==HT)
          {
            val = val + CR + LF;
            return HeaderPhase.Value;
          }
          _headers.Set(key, val);
          key = String.Empty;
          val = String.Empty;
          return HeaderPhase.Key;
        case HeaderPhase.End:
          return HeaderPhase.End;
      }
      return headerPhase;
    }
    
    /// <summary>
    /// Parse according to Rfc 2616 http header format
    /// </summary>
    /// <param name="buffer">character stream input</param>
    /// <param name="length">how many characters in buffer to parse</param>
    /// <returns>end of parse. 0 if the header was already finished</returns>
    public int Parse(byte[] buffer, int length)
    {
      if (headerPhase==HeaderPhase.Ready)
      {
        return 0;
      }
      int i;
      for (i = 0; i<length; i++)
      {
        // Each byte maps to the char with the same code, so non-ASCII bytes are not decoded as
        // UTF-8.
        char ch = (char)buffer[i];
        if (cr && lf) // then this char is special
        {
          // The header is complete here. i is the index of the first body byte, and so also the
          // count of header bytes in this chunk.
          if (headerPhase == HeaderPhase.End)
          {
            headerPhase = HeaderPhase.Ready;
            return i;
          }
          headerPhase = NextPhase(ch);
          cr = false;
          lf = false;
        }
        if (ch == CR)
        {
          cr = true;
          continue;
        }
        if (ch == LF)
        {
          lf = true;
          continue;
        }
        switch (headerPhase)
        {
          case HeaderPhase.StartLineWait:
            startLine = ch.ToString();
            headerPhase = HeaderPhase.StartLine;
            break;
          case HeaderPhase.StartLine:
            startLine = startLine + ch;
            break;
          case HeaderPhase.Key:
            if (ch == COL)
            {
              headerPhase = HeaderPhase.ValueStart;
            }
            else
            {
              // Keys are lower-cased so that lookups such as "content-length" match whatever case
              // the sender used.
              key = key + ch.ToString().ToLower();
            }
            break;
          case HeaderPhase.ValueStart:
            // Only spaces between the colon and the value are skipped; a tab becomes part of the
            // value.
            if (ch != SP)
            {
              val = ch.ToString();
              headerPhase = HeaderPhase.Value;
            }
            break;
          case HeaderPhase.Value:
            val = val + ch;
            break;
        }
      }
      // Handles a chunk that ends exactly after the closing blank line: the header becomes Ready
      // and the whole length counts as consumed.
      if (cr && lf && headerPhase==HeaderPhase.End)
      {
        headerPhase = HeaderPhase.Ready;
      }
      return i;
    }

    public bool Ready { get { return headerPhase == HeaderPhase.Ready; } }

    /// <summary>
    /// "HTTP/1.1 200 OK" and "HTTP/1.1 200" give 200; a start line without a number after the
    /// first space gives -1.
    /// </summary>
    public int GetHttpStatus()
    {
      // startLine stays null until Parse sees a start-line character, and Trim then throws.
      string s =startLine.Trim();
      string proto, codestr, responsestr;
      proto = codestr = responsestr = String.Empty;
      int code = -1;
      int idx = s.IndexOf(" ");
      if (idx > 0)
      {
        proto = s.Substring(0, idx);
        s = s.Substring(idx).Trim();
      }
      idx = s.IndexOf(" ");
      if (idx < 0)
      {
        idx = s.Length; // no reason phrase
      }
      if (idx > 0)
      {
        if (!Int32.TryParse(s.Substring(0, idx), out code))
        {
          code = -1;
        }
        responsestr = s.Substring(idx).Trim();
      }
      return code;
    }

    public string GetHeader(string key)
    {
      return _headers.Get(key);
    }
    
    public void SetHeader(string key, string val)
    {
      _headers.Set(key, val);
    }

    public int ContentLength
    {
      get
      {
        string e = _headers.Get("content-length");
        if (String.IsNullOrEmpty(e))
        {
          return -1;
        }
        // Convert.ToInt32 throws FormatException for non-numeric text, while an absent or empty
        // header gives -1.
        return Convert.ToInt32(e);
      }
      set
      {
        _headers.Set("content-length", value.ToString());
      }
    }
    /// <summary>
    /// prepare a header to bytes for http response. Use the value in startline.
    /// The start line comes first, followed by the headers.
    /// </summary>
    /// <returns>UTF-8 encoded header</returns>
    public byte[] ToBytes()
    {
      Encoding e = Encoding.UTF8;
      StringBuilder response = new StringBuilder();
      response.Append(startLine);
      response.Append(CR);
      response.Append(LF);
      // Keys are written as stored, so keys that came from Parse come out in lower case.
      foreach(string k in _headers)
      {
        response.Append(k);
        response.Append(COL);
        response.Append(SP);
        response.Append(_headers.Get(k));
        response.Append(CR);
        response.Append(LF);
      }
      response.Append(CR);
      response.Append(LF);
      return e.GetBytes(response.ToString());
    }
    /// <summary>
    /// Return length of string to write to client
    /// </summary>
    public int Length { get { return ToBytes().Length; } }
  }
}
