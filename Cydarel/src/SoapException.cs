/*
 * Defines an exception that carries a numbered SOAP error code alongside its message. A table maps
 * each code to a composite format string, but the constructor does not read that table, so a
 * thrower formats the text itself and passes it in.
 */
using System;
using System.Collections.Generic;

namespace Cydarel
{
    [Serializable]
    public class SoapException : Exception
    {
        /// <summary>
        /// Values are grouped by hundreds: 1xx cover parsing and commands, 2xx cover MasterID
        /// connection, and 9xx cover the rest.
        /// </summary>
        public enum SOAPerrorCode{ 
		    ParseErrorXML = 101,
		    ParseErrorEnvelope   = 102,
		    UnknownCommand = 103,
		    CommandFail  = 104,
		    MaidAlreadyConnected = 201,
		    MaidNotReached = 202,
		    MaidNoDevice   = 203,
		    MaidDisconnectFail  = 210,
		    MaidNotConnected = 211,
		    MaidServiceUnavailabe = 220,

			NoPostOngoing = 901,
            Unspecified = 999
        };

        /// <summary>
        /// Placeholder counts differ per entry: UnknownCommand takes one argument, CommandFail
        /// takes two, and Unspecified passes its single argument through unchanged.
        /// </summary>
        public static readonly Dictionary<SOAPerrorCode, string> MessageFormats = new Dictionary<SOAPerrorCode, string> 
        {
            {SOAPerrorCode.ParseErrorXML,       "Cannot parse SOAP message (message not well-formed)"},
            {SOAPerrorCode.ParseErrorEnvelope,  "Cannot parse SOAP message (SOAP not valid)"},
            {SOAPerrorCode.UnknownCommand,      "Unknown SOAP command! {0}"},
            {SOAPerrorCode.CommandFail,         "SOAP command {0} failed! {1}"},
            {SOAPerrorCode.MaidAlreadyConnected,"MasterID already connected"},
            {SOAPerrorCode.MaidNotReached,      "MasterID could not be reached"},
            {SOAPerrorCode.MaidNoDevice,        "Connecting device not specified"},
            {SOAPerrorCode.MaidDisconnectFail,  "MasterID could not be disconnected"},
            {SOAPerrorCode.MaidServiceUnavailabe,  "MasterID Service Unavailabe"},
            {SOAPerrorCode.MaidNotConnected,    "MasterID not connected"},
			{SOAPerrorCode.NoPostOngoing,       "No POST ongoing."},
			{SOAPerrorCode.Unspecified,         "{0}"},
        };

        readonly SOAPerrorCode _code;

        /// <summary>
        /// Exposes the enum's underlying number, so CommandFail reads as 104.
        /// </summary>
        public int SoapErrorCode { get { return (int)_code; } }

        /// <summary>
        /// The message becomes Exception.Message as given, and the code is not checked against
        /// MessageFormats.
        /// </summary>
        public SoapException(SOAPerrorCode code, string msg)
            : base(msg)
        {
            _code = code;
        }

    }
}
