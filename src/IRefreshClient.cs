/*
 * Declares update states, some names being aliases sharing one value, and a disposable contract
 * for logging in and then refreshing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal enum AppUpdateState{
Unchecked=0,
Checking=1,
Supported=2,
Available=3,
Required=4,
Failed=5,
Expired=6,
Closed=7,
/// <summary>
/// These aliases compare equal to the states they name.
/// </summary>
RequiredUpdate=Required,
OptionalUpdate=Available,
Current=Supported,
}

internal interface IRefreshClient:IDisposable{
Task Login(string account,string password,CancellationToken token);
Task Refresh(CancellationToken token,Action<string>log);
}
