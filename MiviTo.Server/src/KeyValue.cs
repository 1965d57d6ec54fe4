/*
 * Named string-to-object dictionary used to pass SQL query parameters.
 */
using System.Collections.Generic;

public class KeyValue : Dictionary<string, object>
{
}
