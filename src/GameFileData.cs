/*
 * Holds one file's metadata: an md5 string, a path and four long counters. None of the setters
 * raise PropertyChanged, so listeners hear of a change only when a caller invokes
 * OnPropertyChanged itself.
 */
using System.ComponentModel;

public class GameFileData : INotifyPropertyChanged
{
    private string _md5 = string.Empty;
    private string _path = string.Empty;

    public string md5
    {
        get { return _md5; }
        set { _md5 = value; }
    }

    public string path
    {
        get { return _path; }
        set
        {
            _path = value;
        }
    }

    public long size { get; set; }
    public long length { get; set; }

    public long bytes { get; set; }
    public long fileSize { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With CallerMemberName, a call made inside a property setter passes that property's name.
    /// With no handler attached, nothing is raised.
    /// </summary>
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
