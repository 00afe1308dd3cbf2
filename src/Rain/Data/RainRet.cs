namespace Rain.Data
{
    /// <summary>
    /// The service's answer envelope: {"Status": 200, "Msg": "...", ...}.
    /// </summary>
    public class RainRet
    {
        public int Status { get; set; }

        public string Msg { get; set; }

        public bool OK
        {
            get { return Status == 200; }
        }
    }
}
