namespace Plant
{
    public class Tcpmodbusframe
    {
        /// <summary>
        /// The data array is sized to 280 bytes, which is above the 260-byte frame length counted
        /// below.
        /// </summary>
        public const int Maxdatanb = 280;
        //Modbus TCP/IP protocol max PDU Length:
        //253 (remaining modbus frame) (max PDU length of serial line (-size max ADU) minus unit ID)
        //1 (unit id)
        //6 (message head)
        //= 260
        public ushort transactionId;
        public ushort protocoleId;
        public ushort length;
        public byte UnitId;
        public byte FunctionCode;
        public byte[] data = new byte[Maxdatanb];
    }
}
