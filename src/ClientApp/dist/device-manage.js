/* Placeholder: the client app that builds this file is not part of this code. */
