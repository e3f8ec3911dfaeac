/*
 * Lists the HTTP verbs a REST call can use.
 */
namespace Framework.Core.Utils;

public enum RestMode{
  Get, Post, Put, Delete,
}
