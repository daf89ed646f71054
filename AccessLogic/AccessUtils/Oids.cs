/*
 * Fixed GUID strings that code compares with, or writes into, the id and type columns of the
 * reference rows. They are plain string constants, so a match is an exact string comparison, and
 * each value must stay equal to the id of its row in the database. As C# constants, their values
 * are compiled into every assembly that uses them, so a changed value takes effect in a caller
 * only after that caller is rebuilt.
 */
namespace AccessUtils
{
    /// <summary>
    /// Fixed ids (GUID strings) of the product's reference rows: command types, device types, movement types and
    /// directions, door movement types, relays, fingerprint types and the default entities.
    /// </summary>
    public static class Oids
    {
        // Command types (column idCommandsDevicesType of the commands table)
        public const string oidCommandsConnect = "b8a1abcd-1a69-46c7-8da4-f9fc3c6da5d7";
        /// <summary>
        /// These values are what AllAuxTables.CreateCommand stores as idCommandsDevicesType and
        /// what AllAuxTables.GetCommands filters on through its idCommandType argument; passing ""
        /// there instead of one of them removes the filter. A command whose type is not among these
        /// values is still stored and returned, since neither method checks it.
        /// </summary>
        public const string oidCommandsDeleteAdministrators = "1710cf53-27ac-435a-ba97-c643656412a9";
        public const string oidCommandsDeleteAllData = "8ca59966-66ce-4b36-8512-bd1311072231";
        public const string oidCommandsDeleteEvents = "fd724452-ccea-41ff-8a14-876aeaff1a09";
        public const string oidCommandsDeleteMovements = "8534f457-38d0-48ec-8f10-99c6c3e1b258";
        public const string oidCommandsDeleteMulticard = "c79d6793-46d4-4c7a-9c39-02b38963dc6e";
        public const string oidCommandsDeleteUsers = "43000de0-1b2e-440e-93ad-dccb2c33be0a";
        public const string oidCommandsDisconnect = "06905269-ed6f-4b09-b165-c8ce36e2f24b";
        public const string oidCommandsEnrollUsers = "42a00403-ce80-44b0-a404-2bb3d4341aad";
        public const string oidCommandsGetMovements = "2a318785-3184-4f27-8591-42deccea2645";
        public const string oidCommandsGetStatus = "de08caa1-a081-4910-8a25-e4664f5253a0";
        public const string oidCommandsGetUsers = "d93936e1-daca-4c06-b5ff-0c03bb5d7385";
        public const string oidCommandsGrantAccess = "d8441b56-1633-4aca-9f55-2773e14b0190";
        public const string oidCommandsReadCard = "634f806f-abf4-407c-9660-02249b191bf4";
        public const string oidCommandsReadConfig = "3f508249-2d83-4823-bfb6-2d2c81862fc9";
        public const string oidCommandsReadSystemInfo = "f1cfd992-16df-4486-87ad-ec26793d0e45";
        public const string oidCommandsRestart = "f1347e0c-dd90-4ecf-9160-c5d0ef412ed6";
        public const string oidCommandsSendUser = "01d89a02-4cdc-47a6-9728-8ff68c320f89";
        public const string oidCommandsSetAccessTime = "b474c7e8-9286-4175-8abc-b06ae8abb93f";
        public const string oidCommandsSetClockTime = "c3e4a892-d919-4ada-8fcf-a583e1df8af9";
        public const string oidCommandsSetDeviceSchedule = "6c79a3de-69f8-4e31-b1f3-b9238224b122";
        public const string oidCommandsSetEvents = "738d243a-6e58-45ca-89c7-b59b995253fd";
        public const string oidCommandsSetInbioData = "4278c261-4e1b-4b38-bbb4-a570294c4ea3";
        public const string oidCommandsSetMulticard = "14c15c91-0b11-4d28-8c21-ce88d0060cc5";
        public const string oidCommandsSetParameters = "ff5a52f1-a058-45ac-b671-863c0bdbc23a";
        public const string oidCommandsSetSchedule = "a5e333cb-88dc-4943-84d4-cd1f47ca7883";
        public const string oidCommandsSetSystemInfo = "2522d538-57c4-4391-b36c-c9aa78a330a1";
        public const string oidCommandsSetUserSchedule = "11021c9e-3211-4ac1-ac7c-c4a4ff4dab10";

        // Device types (column type of the Devices table)
        public const string oidDevicesType = "a2909cb6-33e2-48b4-a9dd-38b869ace913";
        /// <summary>
        /// Compared with the Devices.type value that AllAuxTables.GetCommands returns in column
        /// "type". That query turns a missing device row into "", which matches none of these
        /// values, so a command for a deleted or unknown device falls through any check against
        /// them.
        /// </summary>
        public const string oidDevicesTypeAnviz = "2f0733c8-46bb-49e8-b0ef-55b1a1f65507";
        public const string oidDevicesTypeAnvizT50 = "96b98b5f-bf37-42be-af98-bca35b17b966";
        public const string oidDevicesTypeAnvizUSB = "32decd6b-8efb-4170-a26a-25c852175b7a";
        public const string oidDevicesTypeGPRS = "d6e4a515-19d9-49cc-92d3-2377e78131c1";
        public const string oidDevicesTypeIngecom = "4708d989-3a97-4000-b54a-23020fc5b043";
        public const string oidDevicesTypeKimaldi = "dcb285f8-9d8c-44d4-950b-16ffc3e1ac3b";
        public const string oidDevicesTypeKimaldiBiomax2 = "ef40af2e-54c0-4e68-9f44-ebd13cc75f3e";
        public const string oidDevicesTypeMarkTraceNew = "0692b534-7582-40df-8a7a-03052d733dcd";
        public const string oidDevicesTypePromagUSB = "1525f363-b281-4888-9b69-dc230af5ac87";
        public const string oidDevicesTypeSuprema2 = "4922b9cc-f469-4ef8-b6e7-d078e55b85dd";
        public const string oidDevicesTypeSupremaBioEntry = "53be4721-f5b9-41f5-acda-c615bc20f626";
        public const string oidDevicesTypeSupremaBioEntryW = "52595daf-49fb-4c36-92a3-b18104a7f007";
        public const string oidDevicesTypeSupremaBiolite = "a6e46653-c676-476a-a725-15cdf74c3816";
        public const string oidDevicesTypeSupremaBiostation = "de97faf0-f17c-482c-9c82-f2526911c9dd";
        public const string oidDevicesTypeSupremaBiostation2 = "13e7d611-d163-4764-ae17-584a9ed9c621";
        public const string oidDevicesTypeSupremaDStation = "e4e2aafd-3100-4624-9e23-87a54b1cef39";
        public const string oidDevicesTypeSupremaFacestation = "40031ad6-22ed-4387-8ac0-34cf71b34e47";
        public const string oidDevicesTypeSupremaUSB = "28adf9c6-f639-4ae3-994b-971761b2ceba";
        public const string oidDevicesTypeSupremaXPass = "5d02db43-0267-4e8c-92b6-07d554d08ce6";
        public const string oidDevicesTypeSupremaXPassSlim = "5d7d255f-2b68-4eef-b46c-cfcd0b77d43a";
        public const string oidDevicesTypeSupremaXStation = "ff478895-5cdb-4f4c-8de9-d231c8a38e7b";
        public const string oidDevicesTypeT53 = "7077b81d-18db-40c1-924a-ecbe4a53583b";
        public const string oidDevicesTypeT58 = "eaa1b295-6c88-46ec-b50d-775dfb53e13d";
        public const string oidDevicesTypeTA50 = "0fecf10e-0f30-4005-9d16-15ad353a09cf";
        public const string oidDevicesTypeTimeTrackMobile = "9874f882-2b2d-498d-bcb3-fd500e263730";
        public const string oidDevicesTypeZKBio = "9b44baf5-264e-4787-b87a-7976ad448abd";
        public const string oidDevicesTypeZKBioRFID = "952989c1-7d9c-449a-8bd5-bb710a77ec0c";
        public const string oidDevicesTypeZKC3 = "091b5ffb-ff65-4b90-9249-6e1e3fc24ec0";
        public const string oidDevicesTypeZKInbio = "4afbfae4-877c-406f-95b8-c2551f4d4cc5";
        public const string oidDevicesTypeZKRFID = "a6d00e34-68c9-46b0-bf35-3728c6173d94";
        public const string oidDevicesTypeZKUSBv10 = "33a760e1-7a4e-4ba3-b344-5533fcd71d42";
        public const string oidDevicesTypeZKUSBv9 = "7defb12b-691e-4e3b-b056-20733deaaddd";
        public const string oidDevicesTypeZKWorkCode = "71895aa3-6bd5-431f-b814-6a2f0970425b";
        public const string oidDevicesTypeZKiClock = "6d86b88d-e3a9-412c-a5be-57d93fa3549b";
        public const string oidDevicesTypeZKiFace = "300dc4c2-7fa2-4bbc-b739-6957d4bf8115";

        // Movement types
        public const string oidMovimentsTypeAccessDenied = "40ddfed8-411f-4179-896c-1dbb081a3cfe";
        /// <summary>
        /// Each movement type has its own value, so the entry and exit kinds (work, break, extra
        /// hours) and the two access results are told apart only by comparing the whole string.
        /// </summary>
        public const string oidMovimentsTypeAccessGranted = "36fed3ea-aede-4fa4-b826-b2e647d372b4";
        public const string oidMovimentsTypeEntryAfterBreak = "c5b67999-3543-47a6-8692-c6f33e0d36b7";
        public const string oidMovimentsTypeEntryExtraHours = "42fdef77-dea5-486a-aac9-573d3b416610";
        public const string oidMovimentsTypeEntryWork = "e41a3f3d-0d20-4649-9334-1f5b24469138";
        public const string oidMovimentsTypeExitExtraHours = "1dea4671-90ba-45d0-9084-2aaaed939512";
        public const string oidMovimentsTypeExitForBreak = "f6772033-6728-4581-91d8-731efd960ad6";
        public const string oidMovimentsTypeExitWork = "def32dae-a76a-4e09-a728-e00ee6a4ccec";

        // Movement directions
        public const string oidMovimentsDirectionEntry = "9e2bd17b-a423-48be-b412-8d1b898cd3df";
        /// <summary>
        /// There are only two directions, entry and exit, and each has its own value.
        /// </summary>
        public const string oidMovimentsDirectionExit = "d4a7affe-5bb3-421f-a164-9165291a737f";

        // Door movement types (Doors.DoorMovimentType)
        public const string oidDoorMovimentTypeEntry = "0a5e6bea-bea6-41c3-b7a4-6957ca75a6c1";
        /// <summary>
        /// EntryExit is a third value of its own and not a combination of the entry and exit
        /// values, so a check for doors that allow entries has to accept both Entry and EntryExit.
        /// </summary>
        public const string oidDoorMovimentTypeEntryExit = "6e1b8793-17c8-4bfc-a331-69077e89a8ed";
        public const string oidDoorMovimentTypeExit = "928291e0-dfb1-43cd-ae0f-bdfd35fef00d";

        // Relays
        public const string oidRelay1 = "2a5b4bea-ecb1-4a5a-b1b3-1705e656cae2";
        /// <summary>
        /// The four relays are told apart only by these values, whose order (1 to 4) follows their
        /// names.
        /// </summary>
        public const string oidRelay2 = "78a277a8-a82b-402f-8bd4-11e6562abc30";
        public const string oidRelay3 = "50a64652-a47a-4b5e-a694-1cdfccac5657";
        public const string oidRelay4 = "3719d668-872c-42ea-ab84-68c8d09872a7";

        // Fingerprint template types
        public const string oidFingerPrintTypeAnviz = "cd152d1a-af9b-4084-8d28-5f3ba79c875d";
        /// <summary>
        /// Three template types, each named after a device family in the device-type list above.
        /// </summary>
        public const string oidFingerPrintTypeSuprema = "646607a4-ec3c-4e45-96a9-f13444af3f13";
        public const string oidFingerPrintTypeZK = "dbcdd557-130a-4adb-bf13-71a9f4ceb45f";

        // Entities and default values
        public const string oidCardProfile = "a0bb7fb6-f636-4f00-87b3-626cf8993dde";
        /// <summary>
        /// These ids identify entity kinds and the default rows used for them. Because they are
        /// fixed, rows created with them line up across databases that share the same reference
        /// data.
        /// </summary>
        public const string oidCity = "6511993d-0b67-4bd8-b0f6-418eab191be1";
        public const string oidCountry = "c44e5540-20ac-4ad8-9e9a-8da1e622e12b";
        public const string oidDepartment = "db37535f-aacc-455d-84fa-1f36f7f1e857";
        public const string oidDevices = "b0171de1-2ad1-4b5d-9ebd-8e9b0f7bd234";
        public const string oidDocuments = "78e100a9-91b7-4af5-b6ee-7876a29bcc45";
        public const string oidDoors = "63f40668-ed6f-442c-a75a-9879bf1a4478";
        public const string oidEmployee = "3610e451-00d6-4048-8c4a-988537f2555b";
        public const string oidNationality = "9c298cc9-035b-41e4-a820-46a9ec1fea7f";
        /// <summary>
        /// Matches the column idSystemAuditType that AccessTrack.addSystemAudit fills through its
        /// idAuditType argument.
        /// </summary>
        public const string oidSystemAuditTypeAction = "65520b8f-1daa-4702-81e0-f8f2e05d4bd0";
        public const string oidUsers = "618ec2d9-c870-4446-850f-9b0fcf53cb25";
        public const string oidVisitors = "0dabacd0-8cf4-4c18-b8ea-f8cae0bc9aa3";
    }
}
