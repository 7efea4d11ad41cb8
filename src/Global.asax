<%@ Application Inherits="SQLIdl.Global" %>
