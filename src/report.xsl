<?xml version="1.0" encoding="utf-8"?>
<!-- Shows a url_validate report as an HTML page: a table with a row per checked link. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>
  <xsl:template match="/url_validate">
    <html>
      <head><title>Link report</title></head>
      <body>
        <table border="1">
          <tr><th>Title</th><th>URL</th><th>Status</th><th>Message</th><th>Last modified</th><th>Length</th><th>Error</th></tr>
          <xsl:for-each select="record">
            <tr>
              <td><xsl:value-of select="title"/></td>
              <td><a href="{url}"><xsl:value-of select="url"/></a></td>
              <td><xsl:value-of select="statuscode"/></td>
              <td><xsl:value-of select="statusmessage"/></td>
              <td><xsl:value-of select="lastmodified"/></td>
              <td><xsl:value-of select="contentlength"/></td>
              <td><xsl:value-of select="error"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
