namespace XLabs { }
