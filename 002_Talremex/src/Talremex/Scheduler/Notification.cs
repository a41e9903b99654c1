namespace Talremex.Scheduler
{
    /// <summary>
    /// One message for the user: a title, a text and the label of the button that opens the
    /// program. The two middle values are kept as given (every caller passes "").
    /// </summary>
    public class Notification
    {
        public string Title;
        public string Info;
        public string Image;
        public string Link;
        public string Button1;

        public Notification(string title, string info, string image, string link, string button1)
        {
            Title = title;
            Info = info;
            Image = image;
            Link = link;
            Button1 = button1;
        }
    }
}
