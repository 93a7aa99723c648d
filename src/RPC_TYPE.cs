/// <summary>
/// Chooses which peers a remote call goes to: all, proxies only, or the authority.
/// </summary>
public enum RPC_TYPE {TO_ALL, TO_PROXIES, TO_AUTHORITY}
