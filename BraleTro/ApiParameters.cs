/*
 * Gathers constant key strings for shared use: phone number, extension, status message,
 * destination, type, name and a PBX call id header name.
 */
using System;

namespace BraleTro
{
    public class ApiParameters
    {
        public const string PhoneNumber = "phoneNumber";
        public const string PbxCallId = "x-ralvirex-pbx-call-id";
        public const string Extension = "extension";
        public const string StatusMsg = "statusMsg";
        public const string Destination = "destination";
        public const string Type = "type";
        public const string Name = "name";
    }
}
