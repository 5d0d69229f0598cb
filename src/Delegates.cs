/*
 * Declares three event delegate types for numeric, new-data and connection events.
 */
namespace PipeConnector
{
    public delegate void NumericEventHandler(object sender, NumericEventArgs e);

    public delegate void NewDataEventHandler(object sender, NewDataEventArgs e);
    
    public delegate void ConnectedEventHandler(object sender, ConnectedEventArgs e);

}
