/*
 * Holds a reusable notification template: id, title, message and HTML body.
 */
namespace Ixreza.Models
{
    public class NotificationTemplateInfo
    {
        public int unique_id;
        public string title;
        public string message;
        public string html;
    }
}
