namespace IxroVio.Services;

/// <summary>Which free cloud this shop backs up to (Firebase Storage / Google Drive), or none.</summary>
public enum ShopCloudTarget { None, Firebase, Drive }
