// Stand-in for the terminal SDKs: the delegates of the terminal events.
namespace DeviceConnections
{
    public delegate void ConnectDevice(object sender, string deviceID);

    public delegate void DisconnectDevice(object sender, string deviceID);

    public delegate void ConnectDeviceEventHandler(object sender, DeviceConnErrorEventArgs e);

    public delegate void ActiveTagReceivedEventHandler(object sender, ActiveTagReceivedEventArgs e);

    public delegate void CardVerifyKimaldiEventHandler(object sender, CardVerifyKimaldiEventArgs e);

    public delegate void CardVerifyKimaldiButtonClickEventHandler(object sender, CardVerifyKimaldiButtonClickEventArgs e);

    public delegate void KimaldiOnDigitalInputEventHandler(object sender, KimaldiOnDigitalInputEventArgs e);

    public delegate void KimaldiOnKeyEventHandler(object sender, KimaldiOnKeyEventArgs e);

    public delegate void DoorStatusHandler(object sender, DoorStatusEventArgs e);

    public delegate void UserVerifyEventHandler(object sender, DeviceConnVerifyEventArgs e);

    public delegate void UserVerifyAnvizEventHandler(object sender, DeviceConnVerifyEventArgs e);

    public delegate void InbioEventTriggerHandler(object sender, InbioEventTriggerEventArgs e);

    public delegate void TagUHFReceivedHandler(object sender, TagUHFReceived e);

    public delegate void UHFReaderScheduleHandler(object sender, UHFReaderSchedule e);

    public delegate void LprPlateReceivedHandler(object sender, LprPlateReceived e);

    public delegate void CountPeopleReceivedHandler(object sender, CountPeopleReceived e);
}
