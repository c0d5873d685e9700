/*
 * One Send call: method, URL, token, body and headers in, DriveReply out.
 */
using System.Collections.Generic;

namespace DalviDex {
	interface IDriveTransport {
		DriveReply Send (string method, string url, string token, byte [] data, Dictionary<string,string> headers);
	}
}
