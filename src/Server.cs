using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// One game server from the servers list. The online counters and the selection change while the
/// launcher runs, so they raise change notifications.
/// </summary>
public class Server : INotifyPropertyChanged
{
    private int currentOnline;
    private int maxPlayers;
    private bool isSelected;

    public string name { get; set; }
    public string ip { get; set; }
    public int port { get; set; }

    public int CurrentOnline
    {
        get => currentOnline;
        set
        {
            currentOnline = value;
            OnPropertyChanged();
        }
    }

    public int MaxPlayers
    {
        get => maxPlayers;
        set
        {
            maxPlayers = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
    }
}
