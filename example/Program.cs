// The API host's part: creates the business object, puts each name=value into its request values,
// calls the public method of that name and prints the result's Success and MessageInfo.
using System;
using System.Reflection;
using Cloud.Public;
using Cloud.Public.Entity;
using GALRIVIA.Lanvavex.BusinessLogic;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <Method> name=value ...");
    return 2;
}
BLLanvavexOutindentsq business = new BLLanvavexOutindentsq();
for (int i = 1; i < args.Length; i++)
{
    int eq = args[i].IndexOf('=');
    business.Params.Set(args[i].Substring(0, eq), args[i].Substring(eq + 1), CloudDataType.cdString);
}
try
{
    CloudDataEntity result = (CloudDataEntity)typeof(BLLanvavexOutindentsq).GetMethod(args[0]).Invoke(business, null);
    Console.WriteLine("Success: " + result.Success);
    Console.WriteLine("MessageInfo: " + result.MessageInfo);
    return 0;
}
catch (TargetInvocationException e)
{
    Console.WriteLine("Success: False");
    Console.WriteLine("MessageInfo: " + e.InnerException.Message);
    return 1;
}
