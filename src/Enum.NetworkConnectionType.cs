 /*
  * Lists connection states; OFFLINE is zero, the enum's default value.
  */
 namespace DRAVETIA
{
    internal enum NetworkConnectionType
    {
        OFFLINE = 0,
        WIFI,
        MOBILE
    }
}
