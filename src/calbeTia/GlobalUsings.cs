global using static QuantConnect.Brokerages.Ftx.FtxBrokerage;
