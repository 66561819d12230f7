/*
 * A bindable news item whose setters store the value and raise PropertyChanged for that property,
 * so bound views refresh. Category falls back to "information" for null, empty or whitespace
 * input, both in the setter and in the constructor. DateAndTime has no field of its own and is
 * computed from the Unix-seconds Timestamp. The constructor writes the backing fields directly, so
 * building an item raises no events.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System;
using Project_Launcher.Services;
using Project_Launcher.Utils;

public class News : INotifyPropertyChanged
{
    private string title;
    private string description;
    private string picture;
    private long timestamp;

    public string Category
    {
        get => category;
        set
        {
            category = string.IsNullOrWhiteSpace(value) ? "information" : value;
            OnPropertyChanged();
        }
    }

    public string Title
    {
        get => title;
        set
        {
            title = value;
            OnPropertyChanged();
        }
    }

    public string Description
    {
        get => description;
        set
        {
            description = value;
            OnPropertyChanged();
        }
    }
    private string link;
    public string Link { get => link; set { link = value; OnPropertyChanged(); } }

    public long Timestamp
    {
        get => timestamp;
        set
        {
            // Notifies only on a real change. Because DateAndTime is derived from timestamp, its
            // listeners are told as well.
            if (timestamp != value)
            {
                timestamp = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DateAndTime));
            }
        }
    }
    public string DateAndTime
    {
        get
        {
            // Timestamp is read as whole seconds since the Unix epoch and shifted to the machine's
            // local time zone. For example, 0 is midnight 1 Jan 1970 UTC before the offset.
            var dt = DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
            // Two-digit day, month and year, then 24-hour hours and minutes.
            return dt.ToString("dd.MM.yy в HH:mm");
        }
    }


    public string Picture
    {
        get => picture;
        set
        {
            picture = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Starts at the same default that the Category setter and the constructor fall back to.
    /// </summary>
    private string category = "information";

    public News(string title, string description, long timestamp, string link, string picture, string category = "information")
    {
        this.title = title;
        this.description = description;
        this.timestamp = timestamp;
        this.link = link;
        this.picture = picture;
        this.category = string.IsNullOrWhiteSpace(category) ? "information" : category;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
    }
}
