/*
 * Carries a notification send request: text, HTML, a send date, a type, target class and session
 * ids, delivery flags and an optional user id list. The ids and type default to -1, and users
 * defaults to null.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Ixreza.Models
{
    public class SendNotificationInfo
    {
        //--------------------
        // - Parámetros de envío al servidor
        //--------------------
        public string title = "";
        public string message = "";
        public string html = "";

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime date = DateTime.Now;

        public int type = -1;

        public int class_id = -1;
        public int class_session_id = -1;

        public bool email = false;
        public bool notification = false;

        public List<int> users = null;
    }
}
