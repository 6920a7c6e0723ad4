namespace ServiceLib.Fennenor.Roads;

using System.Security.Cryptography;
using System.Text.Json;
using ServiceLib.Fennenor;
